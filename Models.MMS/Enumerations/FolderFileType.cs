/*
 * Tells folder entries apart from file entries, stored as 0 and 1.
 */
using System.ComponentModel.DataAnnotations;

namespace Models.MMS.Enumerations
{
    public enum FolderFileType
    {
        Folder = 0,
        File = 1
    }
}
