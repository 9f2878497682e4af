using System.Linq;
using Prirorio.Model;

namespace Prirorio.ViewModels.MediaManagementTab
{
    /// <summary>
    /// A recording of one storage with its scenes. A name typed in is sent to the cluster.
    /// </summary>
    public class RecordingItemVm
    {
        private readonly MediaManagementVm _owner;

        public Recording Recording { get; }
        public SceneItemVm[] Scenes { get; }

        public string Name
        {
            get { return Recording.RecordingName; }
            set { _owner.Rename(Recording, value); }
        }

        public RecordingItemVm(MediaManagementVm owner, Recording recording)
        {
            _owner = owner;
            Recording = recording;
            Scenes = recording.Scenes.Select(x => new SceneItemVm(owner, x)).ToArray();
        }
    }
}
