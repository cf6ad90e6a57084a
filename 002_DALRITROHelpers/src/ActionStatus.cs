/*
 * Carries the outcome of an operation: a success flag plus an optional name and details text. The
 * shorter constructors leave Name, or both Name and Details, null, so readers must allow for
 * missing text.
 */
namespace DALRITRO.Helpers
{
    public class ActionStatus
    {
        public bool IsSuccess { get; set; }
        public string Name { get; set; }
        public string Details { get; set; }

        public ActionStatus() { }

        public ActionStatus(bool prmIsSuccess, string prmName, string prmDetails)
        {
            this.IsSuccess = prmIsSuccess;
            this.Name = prmName;
            this.Details = prmDetails;
        }
        public ActionStatus(bool prmIsSuccess, string prmDetails)
        {
            this.IsSuccess = prmIsSuccess;
            this.Details = prmDetails;
        }
        public ActionStatus(bool prmIsSuccess)
        {
            this.IsSuccess = prmIsSuccess;
        }

    }
}
