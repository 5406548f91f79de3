/*
 * Holds the fastJSON serializer's option flags as public fields with their defaults; callers set
 * fields directly, and FixValues brings dependent flags in line.
 */
namespace fastJSON
{
    /// <summary>
    /// Parameters you can override to customize the behavior of the json serializer
    /// </summary>
    public sealed class JSONParameters
    {
        public bool UseOptimizedDatasetSchema = true;
        public bool UseFastGuid = true;
        public bool SerializeNullValues = true;
        public bool UseUTCDateTime = true;
        public bool ShowReadOnlyProperties = false;
        public bool UsingGlobalTypes = true;
        public bool IgnoreCaseOnDeserialize = false;
        public bool EnableAnonymousTypes = false;
        public bool UseExtensions = true;
        public bool UseEscapedUnicode = true;

        /// <summary>
        /// UsingGlobalTypes cannot stay on without UseExtensions; all other flags are left as set.
        /// </summary>
        public void FixValues()
        {
            if (UseExtensions == false)
                UsingGlobalTypes = false;
        }
    }
}
