// Stand-in for Outlook's interop assembly (not served). Outlook itself hands these objects in over
// COM, so only the interfaces that the program calls are here, and nothing implements them.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderContacts
    }

    public interface _Application
    {
        NameSpace GetNamespace(string Type);
    }

    public interface Application : _Application
    {
    }

    public interface NameSpace
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    public interface MAPIFolder
    {
        Items Items { get; }
    }

    public interface Items
    {
        int Count { get; }

        object this[object Index] { get; }
    }

    public interface ContactItem
    {
        string FullName { get; }

        string HomeTelephoneNumber { get; }

        string BusinessTelephoneNumber { get; }

        string MobileTelephoneNumber { get; }

        bool HasPicture { get; }

        Attachments Attachments { get; }
    }

    public interface Attachments : IEnumerable
    {
    }

    public interface Attachment
    {
        string DisplayName { get; }

        void SaveAsFile(string Path);
    }
}
