// Stand-in for System.Windows.Threading.Dispatcher, which belongs to WPF and is handed in by the
// point-of-sale program's window. It has no message loop: Invoke runs the action on the calling
// thread and returns when it has ended, as WPF's Invoke does for the caller.
using System;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _current;

        /// <summary>
        /// The dispatcher of the calling thread, created on first use.
        /// </summary>
        public static Dispatcher CurrentDispatcher
        {
            get
            {
                if (_current == null)
                    _current = new Dispatcher();
                return _current;
            }
        }

        public void Invoke(Action callback)
        {
            callback();
        }
    }
}
