// Stand-in for the Windows Script Host interop assembly (COM reference to WScript.Shell), holding
// only what CustomAction calls. Interfaces only: the work belongs to the COM server, which Mono
// cannot activate, so nothing here implements them.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }
}
