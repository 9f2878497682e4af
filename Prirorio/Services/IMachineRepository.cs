/*
 * Central store of the cluster's machines and capture devices, with device lookup by id, by type,
 * and by type within a machine. Configuration changes go through an edit context from
 * EditConfiguration, and Lock hands back an IDisposable for the caller to dispose. Calls that
 * reach devices take an ICommunicationSession that the caller supplies.
 */
namespace Prirorio.Services {
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prirorio.Model;

public interface IMachineRepository {
    Manager Manager { get; }
    IMachinesCollection Machines { get; }
    IDevicesCollection Devices { get; }
    DeviceMapInfo DeviceMapInfo { get; }
    Task<IMachinesStateEditContext> EditConfiguration();
    Task<IDisposable> Lock();
    Task ApplyDeferredSettings(ICommunicationSession communicationSession);
    Task SynchronizeMachineHwParameters(ICommunicationSession communicationSession);
    Task ExecuteAction(ICommunicationSession communicationSession, ICaptureDevice captureDevice, int actionId, object value);
    IDisposable TrackProgress(OperationCode operation);
    TDevice GetDevice<TDevice>(DeviceId id) where TDevice : ICaptureDevice;
    IEnumerable<TDevice> GetDevices<TDevice>() where TDevice : ICaptureDevice;
    IEnumerable<TDevice> GetDevices<TDevice>(Machine machine) where TDevice : ICaptureDevice;
    void SaveSettings();
    bool IsAllLocal();
}
}
