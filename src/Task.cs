namespace Lisbon
{
    using System;
    using System.Collections;
    using System.Threading;

    public abstract class Task
    {
        public abstract void Run();

        public abstract void Abort();
    }

    /// <summary>
    /// Runs queued tasks one at a time, in order, on one background thread that the constructor
    /// starts.
    /// </summary>
    public class TaskQueue
    {
        private Task _currentTask;
        private Queue _queue = new Queue();
        private bool _running = true;
        private AutoResetEvent _trigger = new AutoResetEvent(false);
        private object _lock = new Object();

        public TaskQueue()
        {
            Thread thread = new Thread(new ThreadStart(this.Run));
            thread.Start();
        }

        void Run()
        {
            while (_running)
            {
                // One Set wakes the loop, which then empties the queue, so adds made during a run
                // are not lost; after Terminate no queued task runs.
                _trigger.WaitOne();
                while (_running && _queue.Count > 0)
                {
                    lock(_lock)
                    {
                        if (_queue.Count > 0)
                            _currentTask = (Task) _queue.Dequeue();
                        else
                            break;
                    }
                    // _currentTask keeps the last task after it ends, so Clear or Terminate can
                    // call Abort on a task that has already finished.
                    if (_currentTask != null)
                        _currentTask.Run();
                }
            }
        }

        public void Add(Task task)
        {
            lock(_lock)
            {
                _queue.Enqueue(task);
                _trigger.Set();
            }
        }

        public void Clear()
        {
            if (_currentTask != null)
                _currentTask.Abort();
            lock(_lock)
            {
                _queue.Clear();
            }
        }

        public void Terminate()
        {
            // The loop checks _running before each task, so tasks already queued do not run.
            _running = false;
            if (_currentTask != null)
                _currentTask.Abort();
            _trigger.Set();
        }
    }

}
