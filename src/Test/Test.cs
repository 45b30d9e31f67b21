namespace Lisbon.Test
{
    using System;
    using System.IO;

    /// <summary>
    /// A unit test of the Lisbon database. Abort is called from another thread while Run goes on,
    /// and Run ends at its next step.
    /// </summary>
    public abstract class Test
    {
        volatile bool _aborted;

        public abstract void Run(MessageHandler messageHandler);

        public void Abort()
        {
            _aborted = true;
        }

        protected bool Aborted
        {
            get { return _aborted; }
        }

        /// <summary>
        /// A new scratch database file in the temp folder, named after the test.
        /// </summary>
        protected CreationInfo NewDatabase()
        {
            CreationInfo info = new CreationInfo();
            info.Path = Path.Combine(Path.GetTempPath(), GetType().Name + ".ldb");
            info.CreateNew = true;
            return info;
        }

        /// <summary>
        /// A wrong result throws, and TestTask reports it as an error.
        /// </summary>
        protected void Expect(bool ok, string format, params object[] args)
        {
            if (!ok)
                throw new Exception(GetType().Name + ": " + String.Format(format, args));
        }
    }
}
