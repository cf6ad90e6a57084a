/*
 * Records whether a sync check found a new, updated or deleted item; HasChanges is true if any of
 * the three flags is set.
 */
namespace DALRITRO.Helpers
{
    public class SCSyncStatus
    {

        public SCSyncStatus()
        {
            this.IsNew = false;
            this.IsUpdate = false;
            this.IsDelete = false;
        }

        public bool IsNew { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsDelete { get; set; }

        public bool HasChanges { get { return this.IsNew || this.IsUpdate || this.IsDelete; } }


    }
}
