using Prirorio.Model;

namespace Prirorio.ViewModels.MediaManagementTab
{
    /// <summary>
    /// A scene of a recording. Selected scenes of the recording storage are the ones copied or
    /// moved; a name or notes typed in are sent to the cluster.
    /// </summary>
    public class SceneItemVm
    {
        private readonly MediaManagementVm _owner;

        public Scene Scene { get; }
        public bool IsSelected { get; set; }

        public string Name
        {
            get { return Scene.SceneName; }
            set { _owner.Rename(Scene, value); }
        }

        public string Note
        {
            get { return Scene.Note; }
            set { _owner.EditNote(Scene, value); }
        }

        public SceneItemVm(MediaManagementVm owner, Scene scene)
        {
            _owner = owner;
            Scene = scene;
        }
    }
}
