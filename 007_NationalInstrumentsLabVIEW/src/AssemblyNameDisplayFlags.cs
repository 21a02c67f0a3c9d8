/*
 * Flags enum of assembly-name parts to show; some members are ORs of others.
 */
namespace NationalInstruments.LabVIEW
{
    using System;
    using System.Security.Permissions;

    [Flags]
    public enum AssemblyNameDisplayFlags
    {
        /// <summary>
        /// 0xa7 is RETARGETABLE | PROCESSORARCHITECTURE | PUBLIC_KEY_TOKEN | CULTURE | VERSION.
        /// </summary>
        ALL = 0xa7,
        CULTURE = 2,
        /// <summary>
        /// 7 is VERSION | CULTURE | PUBLIC_KEY_TOKEN.
        /// </summary>
        DISPLAY_NAME = 7,
        PROCESSORARCHITECTURE = 0x20,
        PUBLIC_KEY_TOKEN = 4,
        RETARGETABLE = 0x80,
        VERSION = 1
    }
}
