/*
 * Gives typed wrappers for calling a delegate through a retry algorithm. Each wrapper hands its
 * delegate and arguments to WorkerMethodForRetrying, which passes them as one object array to
 * IRetryAlgorithm.retryMethod and returns a list whose first item is the delegate's return value
 * and whose following items are the arguments in order. Wrappers cast the first item to their
 * return type and read out parameters from the later items, relying on DynamicInvoke writing out
 * values back into the argument array. If no algorithm is set, a GeneralRetryAlgo with a retry
 * count of one is used.
 */
using System;
using System.Collections.Generic;

using DataStorage.Data;
using DataStorageDataContract;

namespace CommandServiceClient
{
    /// <summary>
    /// A utility class handling the retry mechanism.
    /// Note:  Throw exception when all of the retries are failed.
    /// </summary>
    internal class Retry
    {
        #region Constructors

        /// <summary>
        /// retryAlgo may be null; WorkerMethodForRetrying then substitutes the default algorithm on
        /// first use.
        /// </summary>
        public Retry(IRetryAlgorithm retryAlgo)
        {
            m_retryAlgo = retryAlgo;
        }

        /// <summary>
        /// Setting null makes the next call fall back to GeneralRetryAlgo(1).
        /// </summary>
        public IRetryAlgorithm RetryAlgorithm
        {
            get { return m_retryAlgo; }
            set { m_retryAlgo = value; }
        }

        #region Void return type methods

        /// <summary>
        /// Void wrappers ignore the result list; any exception thrown by the retry algorithm passes
        /// straight to the caller.
        /// </summary>
        public virtual void RetVoidOneParamI<S>(delVoidSi<S> del, S s)
        {
            WorkerMethodForRetrying(del, s);
        }

        public virtual void RetVoidTwoDiffParamII<S, T>(delVoidSTii<S, T> del,
            S s, T t)
        {
            WorkerMethodForRetrying(del, s, t);
        }

        public void RetVoidThreeDiffParamIII<S, T, U>(delVoidSTUiii<S, T, U> del,
            S s, T t, U u)
        {
            WorkerMethodForRetrying(del, s, t, u);
        }

        /// <summary>
        /// u goes in as a default placeholder at list[2] so the out slot exists; the result list is
        /// shifted by one for the return value, so u is read from ret[3].
        /// </summary>
        public void RetVoidThreeDiffParamIIO<S, T, U>(delVoidSTUiio<S, T, U> del,
            S s, T t, out U u)
        {
            u = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u);

            u = (U)ret[3];
        }

        /// <summary>
        /// Arguments land in list[0] to list[4] with u last, so u comes back at ret[5].
        /// </summary>
        public void RetVoidThreeDiffParamIIIIO<S, T, U>(delVoidSTTTUiiiio<S, T, U> del,
            S s, T t, T t2, T t3, out U u)
        {
            u = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, t2, t3, u);

            u = (U)ret[5];
        }

        #endregion

        #region Bool return type methods

        public delegate bool delBool();
        /// <summary>
        /// Passing a bare null to a params array binds it as the array itself, so the delegate is
        /// invoked with no arguments and ret holds only the return value.
        /// </summary>
        public bool RetBoolNoParam(delBool del)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, null)[0]);
        }

        public delegate bool delBoolSi<S>(S s);
        public bool RetBoolOneParamI<S>(delBoolSi<S> del, S s)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, s)[0]);
        }

        public delegate bool delBoolSSii<S>(S s1, S s2);
        public bool RetBoolTwoParamII<S>(delBoolSSii<S> del, S s1, S s2)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, s1, s2)[0]);
        }

        public delegate bool delBoolSTii<S, T>(S s, T t);
        public bool RetBoolTwoDiffParamII<S, T>(delBoolSTii<S, T> del, S s, T t)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, s, t)[0]);
        }

        public delegate bool delBoolSTTTiiii<S, T>(S s, T t1, T t2, T t3);
        public bool RetBoolTwoDiffParamIIII<S, T>(delBoolSTTTiiii<S, T> del, S s, T t1, T t2, T t3)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, s, t1, t2, t3)[0]);
        }

        public delegate bool delBoolSTUiii<S, T, U>(S s, T t, U u);
        public bool RetBoolThreeDiffParamIII<S, T, U>(delBoolSTUiii<S, T, U> del, S s, T t, U u)
        {
            return Convert.ToBoolean(WorkerMethodForRetrying(del, s, t, u)[0]);
        }

        public delegate bool delBoolSTio<S, T>(S s, out T t);
        /// <summary>
        /// Traced: list is {s, t}; ret becomes {bool result, s, t as written by the delegate}, so t
        /// is ret[2] and the result is ret[0].
        /// </summary>
        public bool RetBoolTwoDiffParamIO<S, T>(delBoolSTio<S, T> del, S s, out T t)
        {
            t = default(T);
            List<object> ret = WorkerMethodForRetrying(del, s, t);

            t = (T)ret[2];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate bool delBoolSTUiio<S, T, U>(S s, T t, out U u);
        public bool RetBoolThreeDiffParamIIO<S, T, U>(delBoolSTUiio<S, T, U> del, S s, T t, out U u)
        {
            u = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u);

            u = (U)ret[3];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate bool delBoolSTUioo<S, T, U>(S s, out T t, out U u);
        /// <summary>
        /// Both out parameters sit after s, at list[1] and list[2], hence ret[2] and ret[3].
        /// </summary>
        public bool RetBoolThreeDiffParamIOO<S, T, U>(delBoolSTUioo<S, T, U> del, S s, out T t, out U u)
        {
            t = default(T);
            u = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u);

            t = (T)ret[2];
            u = (U)ret[3];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate bool delBoolSTUUiioo<S, T, U>(S s, T t, out U u1, out U u2);
        /// <summary>
        /// Out values u1 and u2 follow s and t, so they are read from ret[3] and ret[4].
        /// </summary>
        public bool RetBoolThreeDiffParamIIOO<S, T, U>(delBoolSTUUiioo<S, T, U> del, S s, T t, out U u1, out U u2)
        {
            u1 = default(U);
            u2 = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u1, u2);

            u1 = (U)ret[3];
            u2 = (U)ret[4];

            return Convert.ToBoolean(ret[0]);
        }

        /// <summary>
        /// Uses the void four-argument delegate declared further down; the results are discarded.
        /// </summary>
        public void RetVoidFourDiffParamIIII<S, T, U, V>(delVoidSTUViiii<S, T, U, V> del, S s, T t, U u, V v)
        {
            WorkerMethodForRetrying(del, s, t, u, v);
        }

        public delegate bool delBoolSTUViiio<S, T, U, V>(S s, T t, U u, out V v);
        /// <summary>
        /// v is the fourth argument, list[3], and comes back at ret[4].
        /// </summary>
        public bool RetBoolFourDiffParamIIIO<S, T, U, V>(delBoolSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
        {
            v = default(V);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u, v);

            v = (V)ret[4];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate void delVoidSTUViiio<S, T, U, V>(S s, T t, U u, out V v);
        /// <summary>
        /// Same layout as the bool version, but the null return value in ret[0] is ignored.
        /// </summary>
        public void RetVoidFourDiffParamIIIO<S, T, U, V>(delVoidSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
        {
            v = default(V);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u, v);

            v = (V)ret[4];
        }

        public delegate bool delBoolSTUViooo<S, T, U, V>(S s, out T t, out U u, out V v);
        /// <summary>
        /// Three out values follow s, giving ret[2], ret[3] and ret[4].
        /// </summary>
        public bool RetBoolFourDiffParamIOOO<S, T, U, V>(delBoolSTUViooo<S, T, U, V> del, S s, out T t, out U u, out V v)
        {
            t = default(T);
            u = default(U);
            v = default(V);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u, v);

            t = (T)ret[2];
            u = (U)ret[3];
            v = (V)ret[4];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate bool delBoolSTUVVWiiiiio<S, T, U, V, W>(S s, T t, U u, V v1, V v2, out W w);
        /// <summary>
        /// w is the sixth argument, list[5], and comes back at ret[6].
        /// </summary>
        public bool RetBoolFiveDiffParamIIIIIO<S, T, U, V, W>(delBoolSTUVVWiiiiio<S, T, U, V, W> del, S s, T t, U u, V v1, V v2, out W w)
        {
            w = default(W);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u, v1, v2, w);

            w = (W)ret[6];

            return Convert.ToBoolean(ret[0]);
        }

        public delegate bool delBoolSTUUViiooo<S, T, U, V>(S s, T t, out U u, out U u2, out V v);
        /// <summary>
        /// list is {s, t, u1, u2, v}, so the out values return at ret[3], ret[4] and ret[5].
        /// </summary>
        public bool RetBoolFourDiffParamIIOOO<S, T, U, V>(delBoolSTUUViiooo<S, T, U, V> del, S s, T t, out U u1, out U u2, out V v)
        {
            u1 = default(U);
            u2 = default(U);
            v = default(V);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u1, u2, v);

            u1 = (U)ret[3];
            u2 = (U)ret[4];
            v = (V)ret[5];

            return Convert.ToBoolean(ret[0]);
        }

        #endregion

        public delegate void delVoidSTTTUiiiio<S, T, U>(S s, T t, T t2, T t3, out U v);

        public delegate void delVoidSTUiio<S, T, V>(S s, T t, out V v);

        public delegate void delVoidSTUViiii<S, T, U, V>(S s, T t, U u, V v);

        public delegate void delVoidSTUiii<S, T, U>(S s, T t, U u);

        public delegate void delVoidSTii<S, T>(S s, T t);

        public delegate void delVoidSi<S>(S s);

        #region Enum return type methods

        public delegate LockStatus delLockStatusT<T>(T t);
        /// <summary>
        /// A direct cast unboxes ret[0]; it works because the delegate's boxed return value is
        /// exactly a LockStatus.
        /// </summary>
        public LockStatus RetLockStatusOneParamI<T>(delLockStatusT<T> del, T t)
        {
            return (LockStatus)WorkerMethodForRetrying(del, t)[0];
        }

        public delegate LockStatus delLockStatusST<S, T>(S s, T t);
        public LockStatus RetLockStatusTwoDiffParamII<S, T>(delLockStatusST<S, T> del, S s, T t)
        {
            return (LockStatus)WorkerMethodForRetrying(del, s, t)[0];
        }

        public delegate LockStatus delLockStatusSTV<S, T, V>(S s, T t, V v);
        public LockStatus RetLockStatusThreeDiffParamIII<S, T, V>(delLockStatusSTV<S, T, V> del, S s, T t, V v)
        {
            return (LockStatus)WorkerMethodForRetrying(del, s, t, v)[0];
        }

        public delegate LockStatus delLockStatusSTU<S, T, U>(S s, T t, out U u);
        /// <summary>
        /// Like the bool IIO wrapper: u is placed at list[2] and read back from ret[3].
        /// </summary>
        public LockStatus RetLockStatusThreeDiffParamIIO<S, T, U>(delLockStatusSTU<S, T, U> del, S s, T t, out U u)
        {
            u = default(U);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u);

            u = (U)ret[3];

            return (LockStatus)ret[0];
        }



        #endregion

        #region ArrayList return type methods

        public delegate System.Collections.ArrayList delArrayList();
        /// <summary>
        /// null binds as the argument array itself, so the delegate runs with no arguments.
        /// </summary>
        public System.Collections.ArrayList RetArrayListNoParam(delArrayList del)
        {
            return (System.Collections.ArrayList)WorkerMethodForRetrying(del, null)[0];
        }

        #endregion

        #region Specific object return type methods
        public delegate LatestModelVersionResponseMessage delLatestModelVersionResponseMessageT<T>(T t);
        /// <summary>
        /// Reference-type results are returned by a plain cast of ret[0]; no conversion is
        /// attempted.
        /// </summary>
        public LatestModelVersionResponseMessage RetLatestModelVersionResponseMessageOneParamI<T>(delLatestModelVersionResponseMessageT<T> del, T t)
        {
            return (LatestModelVersionResponseMessage)WorkerMethodForRetrying(del, t)[0];
        }

        public delegate GetSizeResponseMessage delGetSizeResponseMessageT<T>(T t);

        public GetSizeResponseMessage RetGetSizeResponseMessageOneParamI<T>(delGetSizeResponseMessageT<T> del, T t)
        {
            return (GetSizeResponseMessage)WorkerMethodForRetrying(del, t)[0];
        }
        public delegate IsModelLockedByAdminResponseMessage delIsModelLockedByAdminResponseMessageT<T>(T t);
        public IsModelLockedByAdminResponseMessage RetIsModelLockedByAdminResponseMessageOneParamI<T>(delIsModelLockedByAdminResponseMessageT<T> del, T t)
        {
            return (IsModelLockedByAdminResponseMessage)WorkerMethodForRetrying(del, t)[0];
        }

        public delegate VersionNumber delVersionNumberT<T>(T t);
        public VersionNumber RetVersionNumberOneParamI<T>(delVersionNumberT<T> del, T t)
        {
            return (VersionNumber)WorkerMethodForRetrying(del, t)[0];
        }

        public delegate VersionNumber delVersionNumberTU<T, U>(T t, U u);
        public VersionNumber RetVersionNumberTwoParamII<T, U>(delVersionNumberTU<T, U> del, T t, U u)
        {
            return (VersionNumber)WorkerMethodForRetrying(del, t, u)[0];
        }
        #endregion

        #region String return type methods
        public delegate string delString();
        public string RetStringNoParam(delString del)
        {
            return Convert.ToString(WorkerMethodForRetrying(del, null)[0]);
        }

        public delegate string delStringT<T>(T t);
        public string RetStringOneParamI<T>(delStringT<T> del, T t)
        {
            return Convert.ToString(WorkerMethodForRetrying(del, t)[0]);
        }
        #endregion

        #region Integer return type methods
        public delegate int delIntT<T>(T t);
        /// <summary>
        /// Convert.ToInt32 turns the boxed int through IConvertible rather than a direct unboxing
        /// cast.
        /// </summary>
        public int RetIntOneParamI<T>(delIntT<T> del, T t)
        {
            return Convert.ToInt32(WorkerMethodForRetrying(del, t)[0]);
        }
        #endregion

        #region Specific enum return type methods

        public delegate ValidationStatus delValStatSTio<S, T>(S s, out T t);
        /// <summary>
        /// t is list[1], so it is read from ret[2].
        /// </summary>
        public ValidationStatus RetValidationStatusTwoDiffParamIO<S, T>(delValStatSTio<S, T> del, S s, out T t)
        {
            t = default(T);
            List<object> ret = WorkerMethodForRetrying(del, s, t);

            t = (T)ret[2];

            return (ValidationStatus)ret[0];
        }

        public delegate ValidationStatus delValStatSTUioi<S, T, U>(S s, out T t, U u);
        /// <summary>
        /// The out parameter is second here: list is {s, t, u}, t comes back at ret[2], and u is
        /// passed in but not read back.
        /// </summary>
        public ValidationStatus RetValidationStatusThreeDiffParamIOI<S, T, U>(delValStatSTUioi<S, T, U> del, S s, out T t, U u)
        {
            t = default(T);
            List<object> ret = WorkerMethodForRetrying(del, s, t, u);

            t = (T)ret[2];

            return (ValidationStatus)ret[0];
        }

        public delegate DataFormatVersion delDataFormatVersionSi<S>(S s);
        public DataFormatVersion RetDataFormatVersionOneDiffParamI<S>(delDataFormatVersionSi<S> del, S s)
        {
            return (DataFormatVersion)WorkerMethodForRetrying(del, s)[0];
        }

        public delegate DataFormatVersion delDataFormatVersionSTii<S, T>(S s, T t);
        /// <summary>
        /// DataFormatVersion results are unboxed by a direct cast, as with LockStatus.
        /// </summary>
        public DataFormatVersion RetDataFormatVersionTwoDiffParamII<S, T>(delDataFormatVersionSTii<S, T> del, S s, T t)
        {
            return (DataFormatVersion)WorkerMethodForRetrying(del, s, t)[0];
        }

        #endregion

        #endregion

        #region private members

        /// <summary>
        /// Shared by every wrapper of one Retry instance; once the default is created it is kept
        /// for later calls.
        /// </summary>
        private IRetryAlgorithm m_retryAlgo = null;

        #endregion

        #region private methods

        /// <summary>
        /// Order matters: the algorithm invokes the delegate with list, then the list is read, so
        /// out values written during the successful attempt are what the wrappers see. list is
        /// passed by ref, letting an algorithm replace the array; the copy below reads whichever
        /// array it ends with.
        /// </summary>
        private List<object> WorkerMethodForRetrying(MulticastDelegate del, params object[] list)
        {
            if (m_retryAlgo == null)
            {
                // GeneralRetryAlgo(1) loops while its counter is at most 1, so a delegate gets at
                // most two attempts: after two failures it rethrows the inner exception of the
                // first failure, and a local-to-central communication exception is rethrown at
                // once without retrying.
                m_retryAlgo = new GeneralRetryAlgo(1);
            }

            object retValue = null;
            retValue = m_retryAlgo.retryMethod(del, ref list);

            List<object> retList = new List<object>();
            // Index 0 is always the return value, null for void delegates, which is why every
            // argument is read back one index higher than its position.
            retList.Add(retValue);

            // list is null for the no-argument wrappers, which pass a bare null.
            if (list != null)
            {
                for (int i = 0; i < list.GetLength(0); i++)
                {
                    retList.Add(list.GetValue(i));
                }
            }
            return retList;
        }

        #endregion
    }
}
