/*
 * Wraps the enum of supported cloud providers, numbered from 1.
 */
namespace DALRITRO.Helpers
{
    public class CloudProviderType
    {

        public CloudProviderType()
        {

        }
        public enum Types
        {
            GoogleDrive = 1, MicrosoftOneDrive = 2
        }
    }
}
