namespace GarreLix.RDB.Data.StackExchange
{
    // One bit layout of the results of RepoAddOrUpdate, under the names each repository uses.
    // 1: inserted new, 2: existing updated, 4: exists, refused, 8: key taken from existing record,
    // 32: foreign key target missing, 64: new auto id, 128: related entity got a new id, 256: deleted,
    // 1024: existing left untouched, 2048: related add/update failed, 4096: related entity updated/failed.

    public enum EntityOpStatus
    {
        New = 1, Added = 1,
        Modified = 2, Updated = 2,
        NotUpdated = 4,
        KeyMismatched = 8,
        FKMissingRef = 32,
        KeyRegenerated = 64,
        ForeignKeyRefRegenerated = 128,
        Deleted = 256,
        UniqueKeyViolation = 1024,
        RefIntegrityViolation = 2048,
        OperationDenied = 4096
    }

    public static class EntityUpdateStatus
    {
        // PostTag
        public const int New = 1, Replaced = 2, KeySetConflict = 4, Ignored = 8, NotFound = 32, AutoCorrected = 64,
            ChildAutoCorrected = 128, Existed = 1024, FKViolation = 2048, Updated = 4096;
        // PostHistory
        public const int Inserted = 1, AttributesUpdated = 2, OpImpossible = 4, KeyChanged = 8, ViolateConstraint = 32,
            AutoIdChanged = 64, RelatedAutoIdChanged = 128, Skipped = 1024, UpdateExRelatedEntityFailed = 2048, RelatedEntityUpdated = 4096;
    }

    public static class UpdateOperationStatus
    {
        public const int Added = 1, Updated = 2, ConflictIgnored = 4, PrimaryKeyNormalized = 8, InvalidKeyIgnored = 32,
            Merged = 64, MergedRelated = 128, Ignored = 1024, Conflicted = 2048, IncompleteItem = 4096;
    }

    public static class DbOperationStatus
    {
        public const int InsertedNew = 1, UpdatedExisting = 2, AlreadyExists = 4, PrimaryKeyMerged = 8, DescendantFailure = 32,
            PrimaryKeyChanged = 64, ForeignKeyChanged = 128, ProcessedAlready = 1024, ValidationError = 2048, PersistenceFailure = 4096;
    }

    public static class UpdateOpStatusEnum
    {
        public const int Added = 1, Updated = 2, Disabled = 4, Replaced_Key = 8, Renewed_Id = 64, Locked = 1024;
    }

    public static class RepoOperationStatus
    {
        public const int Inserted = 1, Overridden = 2, Ignored = 4, KeyModified = 8, Untouch = 1024;
    }

    public static class OperationResult
    {
        public const int Created = 1, Updated = 2, Invalid = 4, Key_Mutated = 8, Unchanged = 1024;
    }
}
