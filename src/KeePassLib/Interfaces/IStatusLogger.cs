// Progress logger accepted by PwDatabase.Open; the app passes null and nothing is logged.
namespace KeePassLib.Interfaces
{
    public interface IStatusLogger
    {
    }
}
