/*
 * Runs a RewriteCallback at below-normal priority on a thread of its own. It calls the callback at
 * least once and again each time it returns true; the thread begins only when Start is called.
 */
using System.Threading;

namespace RegCompact
{
	public class RewriteTask
	{
		private Thread Thread;
        private RewriteCallback Callback;

        public RewriteTask(RewriteCallback callback)
		{
            Callback = callback;
			Thread = new Thread( new ThreadStart( Main ) );
            Thread.Priority = ThreadPriority.BelowNormal;
        }

        public void Main()
        {
            do
            {
                ;
            } while ( Callback.Callback() == true );
        }

		public void Start()
		{
            Thread.Start();
        }
    }
}
