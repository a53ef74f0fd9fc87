/*
 * Tests the rules by which DataStorageExceptionHandlerUtility sorts service failures into typed
 * client exceptions, with no server involved. Fault<T> builds a typed fault whose detail is a
 * fresh T, so each assertion changes only the fault type. The Is... methods answer whether a
 * failure belongs to a kind. The Handle... methods throw the matching exception, and its ExType
 * names the particular fault.
 */
using System;
using System.ServiceModel;
using CommandServiceClient;
using CommandServiceClient.Exceptions;
using DataStorage.Locks;
using Xunit;

namespace DataStorage.Tests
{
    // The rules by which DataStorageExceptionHandlerUtility types service faults.
    public class FaultTranslationTests
    {
        private static FaultException Fault<T>() where T : new()
        {
            return new FaultException<T>(new T(), typeof(T).Name);
        }

        [Fact]
        public void AdminLockFaultsMapToTheirKind()
        {
            Assert.True(DataStorageExceptionHandlerUtility.IsAdminLockDBException(Fault<AdminLockDBMissingFault>()));
            // A data lock fault is not an admin lock database fault.
            Assert.False(DataStorageExceptionHandlerUtility.IsAdminLockDBException(Fault<DataLockFault>()));
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Missing, Assert.Throws<ServerAdminLockDBException>(() => DataStorageExceptionHandlerUtility.HandleAdminLockDBException(Fault<AdminLockDBMissingFault>())).ExType);
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Contention, Assert.Throws<ServerAdminLockDBException>(() => DataStorageExceptionHandlerUtility.HandleAdminLockDBException(Fault<AdminLockDBContentionFault>())).ExType);
            // The general admin lock database fault, which names no particular kind, maps to
            // Unknown.
            Assert.Equal(ServerAdminLockDBException.ExceptionType.Unknown, Assert.Throws<ServerAdminLockDBException>(() => DataStorageExceptionHandlerUtility.HandleAdminLockDBException(Fault<AdminLockDBFault>())).ExType);
            Assert.Equal(ServerAdminLockBusyException.ExceptionType.BusyOnModel, Assert.Throws<ServerAdminLockBusyException>(() => DataStorageExceptionHandlerUtility.HandleAdminLockBusyException(Fault<AdminLockBusyOnModelFault>())).ExType);
        }

        [Fact]
        public void ModelLockFaultsMapToTheirKindAndContentionStaysApart()
        {
            Assert.True(DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(Fault<PermissionLockContentionFault>()));
            // Data lock contention is not counted as a model lock database fault, while permission
            // lock contention counts as a contention fault.
            Assert.False(DataStorageExceptionHandlerUtility.IsModelLockDBException(Fault<DataLockContentionFault>()));
            Assert.True(DataStorageExceptionHandlerUtility.IsModelLockBusyException(Fault<DataLockBusyFault>()));
            Assert.Equal(ServerModelLockDBException.ExceptionType.Missing, Assert.Throws<ServerModelLockDBException>(() => DataStorageExceptionHandlerUtility.HandleModelLockDBException(Fault<PermissionLockMissingFault>())).ExType);
            Assert.Equal(ServerModelLockDBException.ExceptionType.Corrupted, Assert.Throws<ServerModelLockDBException>(() => DataStorageExceptionHandlerUtility.HandleModelLockDBException(Fault<DataLockCorruptedFault>())).ExType);
        }

        [Fact]
        public void CommunicationAndDataFailuresAreWrapped()
        {
            Assert.True(DataStorageExceptionHandlerUtility.IsServiceCommunicationException(new TimeoutException()));
            // A plain fault counts as communication when its message names the central server
            // communication fault; a typed model-missing fault does not count.
            Assert.True(DataStorageExceptionHandlerUtility.IsServiceCommunicationException(new FaultException("DataStorage.Local.CentralServerCommunicationFault: down")));
            Assert.False(DataStorageExceptionHandlerUtility.IsServiceCommunicationException(new InvalidOperationException()));
            Assert.False(DataStorageExceptionHandlerUtility.IsServiceCommunicationException(Fault<DataStorageModelMissingFault>()));
            Exception inner = new InvalidOperationException("bad data");
            // The exception is wrapped as the very instance passed in.
            Assert.Same(inner, Assert.Throws<ServerDataException>(() => DataStorageExceptionHandlerUtility.HandleServiceDataException(inner)).InnerException);
        }
    }
}
