// Stand-in for the maker's update client in LORROLIO.Libraries. The update server is not rebuilt:
// it answers no updates.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORROLIO.Libraries
{
    public class LORROLIOUpdate
    {
        public Task<List<Update>> AvailableUpdates()
        {
            return Task.FromResult(new List<Update>());
        }

        public class Update
        {
            public Version Version { get; set; }

            public Task StartUpdate()
            {
                return Task.CompletedTask;
            }
        }
    }
}
