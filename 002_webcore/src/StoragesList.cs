/*
 * A list of storages that finds the chain a flat record came from by matching the record's label
 * to the chain's first element name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using web = web_core;

namespace web_core
{
    public class StoragesList : List<Storage>
    {
        public StorageChain FindChain(WebConfigProcessor.add add)
        {
            var storage = this.FirstOrDefault(c => c != null && c.Chain != null && string.Equals(c.Chain.Name, add.label));

            return storage?.Chain;
        }
    }
}
