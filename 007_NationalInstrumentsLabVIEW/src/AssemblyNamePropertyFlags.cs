/*
 * Plain, non-flag enum of assembly-name property indices; the named properties take every value
 * from 0 to 19 once, with no gaps.
 */
namespace NationalInstruments.LabVIEW
{
    public enum AssemblyNamePropertyFlags
    {
        ALIAS = 12,
        BUILD_NUMBER = 6,
        CODEBASE_LASTMOD = 14,
        CODEBASE_URL = 13,
        CULTURE = 8,
        CUSTOM = 0x11,
        HASH_ALGID = 11,
        HASH_VALUE = 2,
        MAJOR_VERSION = 4,
        /// <summary>
        /// 20 is one past MVID (19), so it equals the count of the other members.
        /// </summary>
        MAX_PARAMS = 20,
        MINOR_VERSION = 5,
        MVID = 0x13,
        NAME = 3,
        NULL_CUSTOM = 0x12,
        NULL_PUBLIC_KEY = 15,
        NULL_PUBLIC_KEY_TOKEN = 0x10,
        OSINFO_ARRAY = 10,
        PROCESSOR_ID_ARRAY = 9,
        PUBLIC_KEY = 0,
        PUBLIC_KEY_TOKEN = 1,
        REVISION_NUMBER = 7
    }
}
