/*
 * A queue task that reads Environment.TickCount when it is constructed and, when it runs, reports
 * the elapsed milliseconds as a normal message. Because it is queued after the tests, it times
 * them, and it has nothing to abort.
 */
namespace Lisbon
{
    using System;

    public class TimerTask : Task
    {
        int _start;
        MessageHandler _messageHandler;

        public TimerTask(MessageHandler messageHandler)
        {
            _messageHandler = messageHandler;
            _start = Environment.TickCount;
        }

        public override void Run()
        {
            int end = Environment.TickCount;
            _messageHandler(String.Format("All tests done in {0}", DatabaseUtils.FormatInterval(end-_start)), false);
        }

        public override void Abort()
        {
            //Nothing to do...
        }
    }

}
