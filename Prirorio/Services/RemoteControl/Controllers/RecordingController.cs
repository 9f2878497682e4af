/*
 * Exposes the recording HTTP endpoints and turns each one into a query through RmtQueryService,
 * whose subscriber does the work and fills the response. Start runs three queries in a fixed
 * order: cluster status, switch to the recording tab, then start. It stops at the first failure
 * and returns a ChangeRecordingStateResult.Error response. The other endpoints each forward a
 * single request with the long timeout.
 */
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Services.RemoteControl.Requests;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace Prirorio.Services.RemoteControl.Controllers
{
    /// <summary>
    /// The factory in RemoteApiService builds a new instance for every HTTP request, so the
    /// injected services are the only state it keeps.
    /// </summary>
    class RecordingController : WebApiController
    {
        private readonly RmtQueryService _rmtQueryService;
        private readonly Configuration _configuration;

        public RecordingController(RmtQueryService rmtQueryService, Configuration config)
        {
            _rmtQueryService = rmtQueryService;
            _configuration = config;
        }

        [Route(HttpVerbs.Post, "/start")]
        public async Task<RmtSimpleResponse<ChangeRecordingStateResult>> Start()
        {
            // The status check uses the short timeout, and a timeout comes back here as a response
            // whose Error message is Timeout, not as an exception.
            var current = await _rmtQueryService.Query<ClusterStatusRequest, RmtSimpleResponse<ManagerStatus>>(new ClusterStatusRequest(), _configuration.RmtShortTimeout);

            if (current.Error != null)
            {
                return new RmtSimpleResponse<ChangeRecordingStateResult>()
                {
                    Data = ChangeRecordingStateResult.Error,
                    Error = current.Error
                };
            }
            else
            {
                // Refuses to start while the manager is calibrating, initializing or starting; for
                // example, General = Calibrating returns Details "Busy: Calibrating".
                if(current.Data.General == GeneralState.Calibrating || current.Data.General == GeneralState.Initialization || current.Data.General == GeneralState.Starting)
                {
                    return new RmtSimpleResponse<ChangeRecordingStateResult>()
                    {
                        Data = ChangeRecordingStateResult.Error,
                        Error = new RmtErrorInfo()
                        {
                            Message = $"Failed to start recording", 
                            Details = $"Busy: {current.Data.General}"
                        }
                    };
                }
            }

            var switchResult = await _rmtQueryService.Query<SwitchTabRequest, RmtSimpleResponse<SwitchTabResult>>(new SwitchTabRequest() { TabType = SwitchTabType.Recording }, _configuration.RmtLongTimeout);

            // A non-Ok result with no error info still fails the start, and the returned Error is
            // then null.
            if (switchResult.Error != null || switchResult.Data != SwitchTabResult.Ok)
            {
                return new RmtSimpleResponse<ChangeRecordingStateResult>()
                {
                    Data = ChangeRecordingStateResult.Error,
                    Error = switchResult.Error
                };
            }

            // Only reached after the tab switch reported Ok.
            return await _rmtQueryService.Query<StartRecordingRequest, RmtSimpleResponse<ChangeRecordingStateResult>>(new StartRecordingRequest(), _configuration.RmtLongTimeout);
        }

        [Route(HttpVerbs.Post, "/stop")]
        public Task<RmtSimpleResponse<ChangeRecordingStateResult>> Stop()
        {
            // Returns the query task directly; no state check is made before stopping.
            return _rmtQueryService.Query<StopRecordingRequest, RmtSimpleResponse<ChangeRecordingStateResult>>(new StopRecordingRequest(), _configuration.RmtLongTimeout);
        }

        [Route(HttpVerbs.Post, "/set_name")]
        public async Task<RmtSimpleResponse<ChangeRecordingStateResult>> SetRecordingName([JsonData] SetRecordingNameRequest request)
        {
            return await _rmtQueryService.Query<SetRecordingNameRequest, RmtSimpleResponse<ChangeRecordingStateResult>>(request, _configuration.RmtLongTimeout);
        }

        [Route(HttpVerbs.Post, "/set_parameter")]
        public async Task<RmtSimpleResponse<ChangeCameraParametersResult>> SetParameter([JsonData] SetCameraParametersRequest request)
        {
            return  await _rmtQueryService.Query<SetCameraParametersRequest, RmtSimpleResponse<ChangeCameraParametersResult>>(request, _configuration.RmtLongTimeout);

        }
    }
}
