/*
 * Reports a persistence attempt's status, which tokens were stored and the resulting revision.
 */
namespace Localization2
{
    public sealed record PersistenceResult(ErrorKind Status, bool AccessPersisted, bool RefreshPersisted, long Revision)
    {
        public bool Applied => Status == ErrorKind.None;

        public bool FullyPersisted
        {
            // True only when both the access and refresh tokens were stored.
            get
            {
                if (AccessPersisted)
                {
                    return RefreshPersisted;
                }
                return false;
            }
        }
    }
}
