using QuadeVan.Common;
using QuadeVan.Helpers;
using QuadeVan.Models.API;
using System.Collections.Generic;

namespace QuadeVan.Context
{
    /// <summary>
    /// Class that stores meta data for some reusable objects for the session
    /// such as the logged in user, DalvoTor Master, and data that relates to their hierarchy.
    /// </summary>
    public class MyContext
    {
        private static MyContext _instance;
        private static object _lockObject = new object();
        private bool _isLoggedIn;
        private UserMeta _user;
        private MasterMeta _master;
        /// <summary>
        /// These lists stay null until assigned through Fobs and Locks; nothing in this class
        /// creates them.
        /// </summary>
        private List<FobMeta> _fobs;
        private List<LockMeta> _locks;

        /// <summary>
        /// Singleton implementation of <see cref="MyContext"/>
        /// </summary>
        public static MyContext Instance
        {
            get
            {
                // Created on first access; every later read returns that same object, so all
                // callers share one session.
                if (_instance == null)
                {
                    _instance = new MyContext();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Gets the URL of the API server.
        /// </summary>
        public static string ServerURL => ConfigReader.GetSetting(Constants.ServerKey) as string;

        /// <summary>
        /// Gets or sets <see cref="UserMeta"/>, a representation of a user.
        /// </summary>
        public UserMeta User { get => _user; set => _user = value; }

        /// <summary>
        /// Gets or sets <see cref="MasterMeta"/>, a representation of a DalvoTor Master.
        /// </summary>
        public MasterMeta Master { get => _master; set => _master = value; }

        /// <summary>
        /// Gets or sets a list of <see cref="FobMeta"/>, a representation of a Fob.
        /// </summary>
        public List<FobMeta> Fobs { get => _fobs; set => _fobs = value; }

        /// <summary>
        /// Gets or sets a list of <see cref="LockMeta"/>, a representation of a DalvoTor lock.
        /// </summary>
        public List<LockMeta> Locks { get => _locks; set => _locks = value; }

        /// <summary>
        /// Gets a boolean <see cref="bool"/> that indicates if the user has logged in.
        /// </summary>
        public bool IsLoggedIn => _isLoggedIn;

        /// <summary>
        /// Call this method to log-in a user
        /// </summary>
        public void Login(UserMeta user, MasterMeta master)
        {
            // IsLoggedIn reflects only this flag, so it becomes true even when null is passed for
            // user or master.
            _isLoggedIn = true;
            _user = user;
            _master = master;
        }

        /// <summary>
        /// Removes user and DalvoTor Master from the context, which results in <see cref="MyContext.IsLoggedIn"/>
        /// being false.
        /// </summary>
        public void Logout()
        {
            // Only the user, the master and the flag are reset; Fobs and Locks keep whatever was
            // last assigned.
            _isLoggedIn = false;
            _user = null;
            _master = null;
        }
    }
}
