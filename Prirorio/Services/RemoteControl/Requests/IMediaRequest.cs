/*
 * Contract for the scene id, recording name and scene name of a media request.
 */
using System;

namespace Prirorio.Services.RemoteControl.Requests
{
    public interface IMediaRequest
    {
        Guid SceneId { get; }
        string RecordingName { get; }
        string SceneName { get; }
    }
}
