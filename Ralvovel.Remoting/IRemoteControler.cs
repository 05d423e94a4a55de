/*
 * Remote calls a running instance accepts from later launches, exposed over IPC as a singleton
 * object.
 */
namespace Ralvovel.Remoting
{
    public interface IRemoteControler
    {
        void ActivateMainForm();
        void ShowMainForm();
        void HideMainForm();
        void DoAction(string action);
        void OpenFilerWindow(params string[]files);
        void ChangeDirectory(ChangeDirectoryMode mode, params string[] files);
        void Exit();
        [System.Runtime.Remoting.Messaging.OneWay] // it ends the process that would answer
        void Kill();
    }
}
