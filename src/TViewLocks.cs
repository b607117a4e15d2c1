/*
 * Provides one shared object, created eagerly with the singleton, that callers lock on to
 * serialize communication.
 */
namespace TView
{
	// TView specific locks
	class TViewLocks
	{
		private static volatile TViewLocks _instance = new TViewLocks();
		private object _communicationLock;

		public static TViewLocks Instance
		{
			get
			{
				return _instance;
			}
		}

		public object CommunicationLock
		{
			get
			{
				return _communicationLock;
			}
		}

		private TViewLocks()
		{
			_communicationLock = new object();
		}
	}
}
