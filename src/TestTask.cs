/*
 * A queue task that, when it runs, loads the test named at construction and runs it with the
 * form's message handler, reporting any exception as an error. Abort is forwarded to the test once
 * it has been loaded.
 */
namespace Lisbon
{
    using System;
    using Lisbon.Test;

    public class TestTask : Task
    {
        MessageHandler _messageHandler;
        string _name;
        Test.Test _test;

        public TestTask(MessageHandler messageHandler, string name)
        {
            _messageHandler = messageHandler;
            _name = name;
        }

        public override void Run()
        {
            try
            {
                _test = DatabaseUtils.GetTest(_name);
                _test.Run(_messageHandler);
            }
            catch (Exception e)
            {
                _messageHandler(String.Format("Test failed: {0}", e), true);
            }
        }

        public override void Abort()
        {
            if (_test != null)
                _test.Abort();
        }
    }
}
