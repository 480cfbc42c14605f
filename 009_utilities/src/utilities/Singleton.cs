namespace utilities
{
    /// <summary>
    /// This is the singleton template class of BIOS Utility.
    /// </summary>
    /// <remarks>
    /// Access to the instance is synchronized with a lock,
    /// any derived cannot be instantiated with its constructor out of the singleton template.
    /// And of cause you can not directly use the "new SingletonBase()" method to instantiate the base class either.
    /// </remarks>
    public class SingletonBase
    {
        /// <summary>
        /// mutex obj for synchronization
        /// </summary>
        private static readonly object _mutex = new object();

        /// <summary>
        /// Variable _instance is used to store single instance of SingletonBase class.
        /// </summary>
        private static SingletonBase _instance;

        /// <summary>
        /// let the constructor protected to prevent the direct instantiating.
        /// </summary>
        protected SingletonBase(){}

        /// <summary>
        /// The property Instance is the unique interface of SingletonBase class.
        /// </summary>
        public static SingletonBase Instance
        {
            get
            {
                // Takes the lock on every call. Only SingletonBase itself is ever created here,
                // never a derived type.
                lock (_mutex)
                {
                    if (_instance == null)
                        _instance = new SingletonBase();
                    return _instance;
                }
            }
        }
    }

    /// <summary>
    /// This is the generic singleton template class of .Net to use the lazy-initialize pattern.
    /// </summary>
    /// <remarks>
    /// <para>T must be a class that is not abstract and has a zero argument constructor. </para>
    /// <para> It use the quick locking to ensure the singleton object can only be instantiated once</para>
    /// <para> It handles the Multiple threading problem by locking </para>
    /// </remarks>
    public abstract class Singleton<T> where T : class, new()
    {
        /// <summary>
        /// mutex
        /// </summary>
        private static readonly object _mutex = new object();

        /// <summary>
        /// object instance
        /// </summary>
        private static T _instance;

        /// <summary>
        /// Constructor
        /// </summary>
        protected Singleton()
        {}

        /// <summary>
        /// Just T is a template object, Instance is used to return the instantiated T object
        /// </summary>
        public static T Instance
        {
            get
            {
                // The first check skips the lock once the instance exists.
                if (_instance == null)      // avoid taking the lock once the instance exists
                {
                    lock (_mutex)
                    {
                        // Two threads can both pass the first check. The second check inside the
                        // lock makes sure only one T is constructed.
                        if (_instance == null)      // check again inside the lock so only one object is instantiated
                        {
                            // T is built through its public parameterless constructor required by
                            // new(), so code outside this class can still create more T objects
                            // directly.
                            _instance = new T();
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
