using System;
using System.ServiceModel;
using CommandServiceClient.Exceptions;
using DataStorage.Locks;
using DataStorageDataContract;
using DataStorage.Local;

namespace CommandServiceClient
{
    static public class DataStorageExceptionHandlerUtility
    {
        /// <summary>
        /// Assumption - all WCF related exceptions are of FaultException type
        /// 
        /// Used only for External tool calls. WCF client exceptions occuring from the external APIs are supposed to be "handled"
        /// rather than thrown. Out of convenintaly, we keep this exception wrapped in DataStorageException class and leave it to external API
        /// to decide whether to handle the inner one rather than the DataStorageException
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public bool IsServiceCommunicationException(Exception e)
        {
            // Local-to-central faults are checked first because they are FaultExceptions, which
            // derive from CommunicationException but are server faults, so the checks below
            // leave them out.
            if (IsLocalToCentralCommunicationException(e))
            {
                return true;
            }

            // TimeoutException and ObjectDisposedException are not CommunicationException
            // subclasses, so they are listed on their own.
            if ((e is CommunicationException && !(e is FaultException)) ||
                e is System.ObjectDisposedException ||
                e is System.TimeoutException ||
                e is System.ServiceModel.ServiceActivationException)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Local to Central communication exception occurs whenever the 
        /// local server is unable to communicate with the central server
        /// for some reason such as:
        /// 1. Central model not found (non FaultException)
        /// 2. Central model not found (FaultException)
        /// 3. Communication fault (FaultException)
        /// -if centralServerName is null or empty (For any one of the local server)
        /// -if the central server on setting is not accessible.
        /// -in the case when most likely a Central is not newly available on the server (YET??)
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public bool IsLocalToCentralCommunicationException(Exception e)
        {
            if (e is FaultException)
            {
                var serverLocalCentralFault = new CentralServerCommunicationFault();
                // The fault is recognized by its message starting with the
                // CentralServerCommunicationFault type name, so the server must put that name at
                // the start of the message.
                if (e.Message.StartsWith(serverLocalCentralFault.GetType().ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        static public void HandleServiceCommunicationException(Exception e)
        {
            // The wrapper gets an empty message; the real cause is only in the inner exception.
            throw new ServerCommunicationException(string.Empty, e);
        }

        static public void HandleServiceDataException(Exception e)
        {
            throw new ServerDataException(string.Empty, e);
        }

        /// <summary>
        /// ===========AdminLock DB Exceptions Handling=====
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public bool IsAdminLockDBException(Exception e)
        {
            if (e is FaultException)
            {
                // The outer FaultException check is implied by every typed case, so the result
                // depends only on the four AdminLock fault types.
                if (e is FaultException<AdminLockDBFault> ||
                    e is FaultException<AdminLockDBMissingFault> ||
                    e is FaultException<AdminLockDBCorruptedFault> ||
                    e is FaultException<AdminLockDBContentionFault>
                    )
                {
                    return true;
                }
            }
            return false;
        }

        static public void HandleAdminLockDBException(Exception e)
        {
            // The type starts as Unknown; a plain AdminLockDBFault, or any exception that is not
            // one of the typed faults, stays Unknown.
            var ex = new ServerAdminLockDBException(e.Message, ServerAdminLockDBException.ExceptionType.Unknown);
            if (e is FaultException<AdminLockDBMissingFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Missing;
            }
            else if (e is FaultException<AdminLockDBCorruptedFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Corrupted;
            }
            else if (e is FaultException<AdminLockDBContentionFault>)
            {
                ex.ExType = ServerAdminLockDBException.ExceptionType.Contention;
            }

            throw ex;
        }
        
        /// <summary>
        /// =======AdminLock Busy Exceptions Handling======
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public bool IsAdminLockBusyException(Exception e)
        {
            if (e is FaultException<AdminLockBusyOnModelFault>)
            {
                return true;
            }
            return false;
        }

        static public void HandleAdminLockBusyException(Exception e)
        {
            // The type starts as AnyBusy and is narrowed to BusyOnModel only for that fault type.
            var ex = new ServerAdminLockBusyException(e.Message, ServerAdminLockBusyException.ExceptionType.AnyBusy);
            if (e is FaultException<AdminLockBusyOnModelFault>)
            {
                ex.ExType = ServerAdminLockBusyException.ExceptionType.BusyOnModel;
            }

            throw ex;
        }

        /// <summary>
        /// ================= ModelLock Exceptions Handling ===========
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static public bool IsModelLockDBContentionException(Exception e)
        {
            // Contention faults are not part of IsModelLockDBException, so callers have to test
            // them on their own.
            if (e is FaultException<DataLockContentionFault> ||
                e is FaultException<PermissionLockContentionFault>
                )
            {
                return true;
            }
            return false;
        }
        static public bool IsModelLockDBException(Exception e)
        {
            if (e is FaultException)
            {
                if (e is FaultException<DataLockFault> ||
                    e is FaultException<DataLockMissingFault> ||
                    e is FaultException<DataLockCorruptedFault> ||
                    e is FaultException<PermissionLockFault> ||
                    e is FaultException<PermissionLockMissingFault> ||
                    e is FaultException<PermissionLockCorruptedFault>
                    )
                {
                    return true;
                }
            }
            return false;
        }

        static public void HandleModelLockDBException(Exception e)
        {
            // Data and permission lock faults map to the same types; plain lock faults and other
            // exceptions stay Unknown.
            var ex = new ServerModelLockDBException(e.Message, ServerModelLockDBException.ExceptionType.Unknown);
            if (e is FaultException<DataLockMissingFault> ||
                e is FaultException<PermissionLockMissingFault>)
            {
                ex.ExType = ServerModelLockDBException.ExceptionType.Missing;
            }
            else if (e is FaultException<DataLockCorruptedFault> ||
                e is FaultException<PermissionLockCorruptedFault>)
            {
                ex.ExType = ServerModelLockDBException.ExceptionType.Corrupted;
            }

            throw ex;
        }
        
        //*********************************Lock Busy 
        static public bool IsModelLockBusyException(Exception e)
        {
            if (e is FaultException<DataLockBusyFault> ||
                e is FaultException<PermissionLockBusyFault>)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// ================ Model Missing =====
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        static internal bool IsModelMissingException(Exception e)
        {
            if (e is FaultException<DataStorageModelMissingFault>)
            {
                return true;
            }
            return false;
        }

        static internal void HandleModelMissingException(Exception e)
        {
            // The original fault is not attached, so its message and details are dropped.
            throw new ServerModelMissingException();
        }
    }
}
