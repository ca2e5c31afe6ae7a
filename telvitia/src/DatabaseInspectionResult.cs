namespace telvitia
{
    /// <summary>
    /// Safe startup inspection result. It never contains a secret and contains
    /// only structural inventory counts, not user or financial operational data.
    /// </summary>
    internal sealed class DatabaseInspectionResult
    {
        /// <summary>
        /// Set once at construction; both values are fixed for the life of the instance.
        /// </summary>
        public bool DatabaseExists { get; private set; }

        /// <summary>
        /// Only meaningful alongside DatabaseExists; the constructor does not check that it is zero
        /// when the database is absent.
        /// </summary>
        public int ExistingCoreTableCount { get; private set; }

        public DatabaseInspectionResult(bool databaseExists, int existingCoreTableCount)
        {
            DatabaseExists = databaseExists;
            ExistingCoreTableCount = existingCoreTableCount;
        }
    }
}
