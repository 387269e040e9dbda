/*
 * Hosts the database-level service operations shared by two WCF service classes. Each operation
 * takes a repository from datastore once and stores it as the call's current database context. It
 * then runs RepoLoader.SetupRepoDatabase, does its repository work, and closes the connection in a
 * finally block. Failures go to HandleException, which each concrete class overrides to throw its
 * own kind of fault, so the false or null returns after it are reached only if an override
 * returns. The second class adds subscribe and unsubscribe operations that hand a client's
 * callback channel to the repository.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.IO;
using System.Web.Hosting;
using System.ServiceModel.Activation;
using System.Net;
using System.Runtime.Serialization.Json;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class StackExchangeServiceImpl : MarshalByRefObject
    {
        public abstract CallContext SignInService(CallContext cntx, CallerCredentials credentials);
        
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Static, so one repository family is shared by every service instance; datastore uses it
        /// to make a repository whenever no instance repository is set.
        /// </summary>
        static public StackExchangeRepoBase RepoFamily
        {
            get;
            set;
        }

        public StackExchangeRepoBase InstanceRepoFamily
        {
            get;
            set;
        }

        /// <summary>
        /// Returns InstanceRepoFamily when it is set. Otherwise each read makes a new repository
        /// from RepoFamily without caching it, so each method here reads it once into a local and
        /// uses that one object for the whole call.
        /// </summary>
        internal StackExchangeRepoBase datastore
        {
            get
            {
                if (InstanceRepoFamily == null)
                {
                    // The lock on this instance covers only the CreateNewRepo call.
                    lock (this)
                    {
                        return RepoFamily.CreateNewRepo();
                    }
                }
                return InstanceRepoFamily;
            }
        }

        public CallContext InitializeCallContext(CallContext cntx)
        {
            // Gives the caller a new GUID string as its ID. The same context object is changed and
            // returned, so any earlier CallerID is overwritten.
            cntx.CallerID = Guid.NewGuid().ToString();
            return cntx;
        }

        public DBInformation GetDatabaseInfo(CallContext cntx)
        {
            // A null context is replaced with a new one so the method can assign the database
            // context and run setup on it.
            if (cntx == null)
                cntx = new CallContext();

            StackExchangeRepoBase db = null;
            try
            {
                db = this.datastore;
                cntx.CurrentDBContext = db;
                RepoLoader.SetupRepoDatabase(cntx, db);

                db.OpenRepoConnection(cntx);

                DBInformation info = db.GetRepoInformation(cntx);
                return info;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Runs on both the success and the failure path, including after HandleException
                // throws.
                db.CloseRepoConnection(cntx);
            }
        }

        public bool CreateDatabase(CallContext cntx)
        {
            StackExchangeRepoBase db = null;
            try
            {
                db = this.datastore;
                cntx.CurrentDBContext = db;
                RepoLoader.SetupRepoDatabase(cntx, db);

                db.OpenRepoConnection(cntx);

                // Creation runs inside a transaction. It is committed only after
                // RepoCreateDatabase returns, and the catch block rolls it back before reporting
                // the error.
                db.BeginRepoTransaction(cntx);

                db.RepoCreateDatabase(cntx);

                db.CommitRepoAction(cntx);

                return true;
            }
            catch (Exception e)
            {
                db.RollbackRepoAction(cntx);
                HandleException(e);
                return false;
            }
            finally
            {
                db.CloseRepoConnection(cntx);
            }
        }

        public bool LoadDatabase(CallContext cntx)
        {
            StackExchangeRepoBase db = null;
            try
            {
                db = this.datastore;

                // check if user persistable is enabled
                if (!db.IsRepoUserPersistable)
                {
                    // Returns false before any setup when the repository does not allow user
                    // persistence; the finally block still calls CloseRepoConnection.
                    return false;
                }

                cntx.CurrentDBContext = db;
                RepoLoader.SetupRepoDatabase(cntx, db);

                char delim = Path.DirectorySeparatorChar;
                // Data is read from App_Data/StackExchange/Data under the application's physical
                // path; unlike SaveDatabase, this method creates no directories.
                string filepath = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data" + delim + "StackExchange" + delim + "Data");

                db.LoadDatabase(filepath);

                return true;
            }
            catch (Exception e)
            {
                db.RollbackRepoAction(cntx);
                HandleException(e);
                return false;
            }
            finally
            {
                db.CloseRepoConnection(cntx);
            }
        }

        public bool SaveDatabase(CallContext cntx)
        {
            StackExchangeRepoBase db = null;
            try
            {
                db = this.datastore;

                // check if user persistable is enabled
                if (!db.IsRepoUserPersistable)
                {
                    return false;
                }

                cntx.CurrentDBContext = db;
                RepoLoader.SetupRepoDatabase(cntx, db);

                char delim = Path.DirectorySeparatorChar;
                string filepath = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data" + delim + "StackExchange");

                // Each level is created if it is missing, so a first save on a fresh deployment
                // builds App_Data/StackExchange and then Data before writing.
                if (!Directory.Exists(filepath))
                    Directory.CreateDirectory(filepath);

                filepath = Path.Combine(filepath, "Data");

                if (!Directory.Exists(filepath))
                    Directory.CreateDirectory(filepath);

                db.SaveDatabase(filepath);

                return true;
            }
            catch (Exception e)
            {
                db.RollbackRepoAction(cntx);
                HandleException(e);
                return false;
            }
            finally
            {
                db.CloseRepoConnection(cntx);
            }
        }
    }

    /// <summary>
    /// PerCall gives each WCF call its own instance, so unless InstanceRepoFamily is set on that
    /// new instance, datastore falls back to the static RepoFamily.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class StackExchangeService : StackExchangeServiceImpl, IStackExchangeService
    {
        /// <summary>
        /// Sign-in ignores the credentials and only assigns a fresh caller ID.
        /// </summary>
        public override CallContext SignInService(CallContext cntx, CallerCredentials credentials)
        {
            return InitializeCallContext(cntx);
        }

        internal override void HandleException(Exception e)
        {
            // Turns any failure into an HTTP 400 response whose body is the exception message.
            throw new WebFaultException<string>(e.Message, HttpStatusCode.BadRequest);
        }
    }

    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StackExchangeService2 : StackExchangeServiceImpl, IStackExchangeService2
    {
        public override CallContext SignInService(CallContext cntx, CallerCredentials credentials)
        {
            return InitializeCallContext(cntx);
        }

        // push notification to subscribed clients about changes in entity tables
        public void SubscribeToUpdates(string clientID, EntitySetType[] sets)
        {
            StackExchangeRepoBase db = this.datastore;
            // Takes the callback channel of the current WCF operation, so this must run inside a
            // service call on a channel that has a callback. The channel is passed to the
            // repository together with clientID and the entity sets.
            IServiceNotificationCallback callback = OperationContext.Current.GetCallbackChannel<IServiceNotificationCallback>();

            db.RepoSubscribeToUpdates(clientID, callback, sets);
        }

        public void UnsubscribeToUpdates(string clientID)
        {
            StackExchangeRepoBase db = this.datastore;
            
            db.RepoUnsubscribeToUpdates(clientID);
        }

        internal override void HandleException(Exception e)
        {
            // Wraps the original exception as the inner exception of a generic one with a fixed
            // message, rather than raising a web fault.
            throw new Exception("service error", e);
        }
    }
}
