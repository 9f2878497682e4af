/*
 * Keeps an in-memory catalogue of scenes and their recordings in two lists. Adding or updating a
 * scene also adds its recording when that recording is missing. Deletions remove entries from both
 * the scene list and the recordings' own scene lists. Lookups return the first match by id or
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirorio.Model;

namespace Prirorio.Services
{
    public class Storage
    {
        private readonly List<Scene> _scenes = new List<Scene>();
        private readonly List<Recording> _recordings = new List<Recording>();

        public string Path { get; set; }

        public Recording FindRecordingByNameAndTimeDelta(string name, TimeSpan timeDelta)
        {
            // Uses local time. A recording dated 30 seconds ago matches a one-minute delta, and
            // one dated in the future gives a negative difference, so it also matches.
            DateTime currentTime = DateTime.Now;
            return _recordings.FirstOrDefault(x => x.RecordingName == name && currentTime - x.Date < timeDelta);
        }

        public Scene[] GetScenes()
        {
            // Returns a copy, so callers cannot change the stored list through it.
            return _scenes.ToArray();
        }

        public Recording[] GetRecordings()
        {
            return _recordings.ToArray();
        }

        public void Clear()
        {
            _scenes.Clear();
            _recordings.Clear();
        }

        public Scene FindScene(Guid id)
        {
            return _scenes.FirstOrDefault(x => x.SceneId == id);
        }

        public Scene FindScene(Guid recordId, string sceneName)
        {
            return _scenes.FirstOrDefault(x => x.Recording.RecordingId == recordId && x.SceneName == sceneName);
        }

        public Scene FindScene(string recordingName, string sceneName)
        {
            return _scenes.FirstOrDefault(x => x.Recording.RecordingName == recordingName && x.SceneName == sceneName);
        }

        public Recording FindRecording(string recordingName)
        {
            return _recordings.FirstOrDefault(x => x.RecordingName == recordingName);
        }

        public Recording FindRecording(Guid recordId)
        {
            return _recordings.FirstOrDefault(x => x.RecordingId == recordId);
        }

        public void AddScene(Scene scene)
        {
            _scenes.Add(scene);
            // Contains uses the recording type's equality, so a recording shared by several scenes
            // is listed once.
            if (!_recordings.Contains(scene.Recording))
            {
                _recordings.Add(scene.Recording);
            }
        }

        public void DeleteRecording(Guid recordingId)
        {
            // The recording's scenes are removed along with it, and nothing changes when the id is
            // unknown.
            _scenes.RemoveAll(scene => scene.Recording.RecordingId == recordingId);
            _recordings.RemoveAll(rec => rec.RecordingId == recordingId);
        }

        public void DeleteScene(Guid recordingId, Guid sceneId)
        {
            _scenes.RemoveAll(scene => scene.Recording.RecordingId == recordingId && scene.SceneId == sceneId);
            // The scene is also removed from the Scenes list of each stored recording with that
            // id, which keeps both views in step.
            foreach (var rec in _recordings)
            {
                if (rec.RecordingId == recordingId)
                {
                    rec.Scenes.RemoveAll(scene => scene.SceneId == sceneId);
                }
            }
        }

        public void UpdateScene(Scene scene)
        {
            var recording = _recordings.FirstOrDefault(r => r.RecordingId == scene.Recording.RecordingId);
            if (recording != null)
            {
                // The scene is pointed at the stored recording, and its entry there is replaced in
                // place or appended.
                scene.ReplaceRecording(recording);
                var ind = recording.Scenes.FindIndex(s => s.SceneId == scene.SceneId);
                if (ind >= 0)
                {
                    recording.Scenes[ind] = scene;
                }
                else
                {
                    recording.Scenes.Add(scene);
                }
            }
            else
            {
                // When the recording is unknown, the scene's own recording is added as it is, and
                // its Scenes list is left unchanged.
                _recordings.Add(scene.Recording);
            }

            // Any older copy is removed before adding, so the scene appears once and moves to the
            // end of the list.
            _scenes.RemoveAll(s => s.Recording.RecordingId == scene.Recording.RecordingId && s.SceneId == scene.SceneId);
            _scenes.Add(scene);
        }
    }
}
