/*
 * Combines several operation state stores into one. Stores are added and removed under a lock.
 * Each query copies the list to an array, then asks each store in turn outside the lock, so a slow
 * store or one that changes the collection neither blocks nor breaks the loop. Single-operation
 * lookups stop at the first store that knows the qualifier, while list queries merge the results
 * of all stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public class OperationStoreCollection : IOperationStateStoreEx
    {
        #region Methods

        public void Add(IOperationStateStoreEx store)
        {
            lock (_storeLocker)
            {
                // The List accepts the same store twice, and its qualifiers and details then
                // appear twice in merged lists. Remove drops one occurrence.
                _stores.Add(store);
            }
        }

        public void Remove(IOperationStateStoreEx store)
        {
            lock (_storeLocker)
            {
                _stores.Remove(store);
            }
        }

        private IOperationStateStoreEx[] GetStores()
        {
            IOperationStateStoreEx[] toReturn;

            lock (_storeLocker)
            {
                toReturn = _stores.ToArray();
            }
            return toReturn;


        }


        OperationDetail IOperationStateStore.GetOperationDetail(OperationQualifier qualifier)
        {
            foreach(IOperationStateStoreEx store in GetStores())
            {
                // Stores are tried in the order they were added, so if two hold the same qualifier
                // the earlier one wins. With no match the result is null.
                if(store.HasInfoOnOperation(qualifier))
                {
                    return ((IOperationStateStore)store).GetOperationDetail(qualifier);
                }
            }
            return null;
        }

        OperationQualifier[] IOperationStateStore.GetOperationQualifiers(OperationFilter filter)
        {
            List<OperationQualifier> toReturn = new List<OperationQualifier>();

            foreach (IOperationStateStoreEx store in GetStores())
            {
                // Qualifiers, like details, are concatenated as each store returns them, without
                // removing duplicates across stores.
                toReturn.AddRange(((IOperationStateStore)store).GetOperationQualifiers(filter));
            }

            return toReturn.ToArray();

        }

        bool IOperationStateStoreEx.HasInfoOnOperation(OperationQualifier qualifier)
        {
            foreach (IOperationStateStoreEx store in GetStores())
            {
                if (store.HasInfoOnOperation(qualifier))
                {
                    return true;
                }
            }

            return false;
        }

        string[] IOperationStateStore.GetCategories(bool includeJobs)
        {
            List<string> toReturn = new List<string>();

            foreach (IOperationStateStoreEx store in GetStores())
            {
                toReturn.AddRange(((IOperationStateStore)store).GetCategories(includeJobs));
            }

            // Categories, unlike qualifiers, are de-duplicated and sorted, so stores returning [b,
            // a] and [a, c] give [a, b, c].
            return toReturn.Distinct().OrderBy(a => a).ToArray();

        }

        string[] IOperationStateStore.GetSubCategories(string category)
        {
            List<string> toReturn = new List<string>();

            foreach (IOperationStateStoreEx store in GetStores())
            {
                toReturn.AddRange(((IOperationStateStore)store).GetSubCategories(category));
            }

            return toReturn.Distinct().OrderBy(a=>a).ToArray();
        }

        OperationDetail[] IOperationStateStore.GetOperationDetails(OperationFilter filter)
        {
            var result = new List<OperationDetail>();
            foreach (IOperationStateStoreEx store in GetStores())
            {
                result.AddRange(((IOperationStateStore)store).GetOperationDetails(filter));
            }

            return result.ToArray();
        }


              #endregion

        #region Fields

        private readonly List<IOperationStateStoreEx> _stores = new List<IOperationStateStoreEx>();
        private readonly Object _storeLocker = new Object();
        #endregion

    }
}
