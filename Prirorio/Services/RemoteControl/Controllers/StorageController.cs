/*
 * Exposes storage endpoints for status, copy, export, deletion, storage path and listing, each
 * forwarding a request to the remote query service. Start-copy, start-export, both deletes and
 * set-path first make the media-manager tab active through SwitchToMediaTab. They return its
 * failure response unchanged instead of sending their own request. Status, listing and the stop
 * operations skip the tab switch.
 */
using System;
using System.Threading.Tasks;
using EmbedIO.WebApi;
using EmbedIO.Routing;

using Prirorio.Model;
using Prirorio.Services.RemoteControl.Requests;

namespace Prirorio.Services.RemoteControl.Controllers
{
	internal class StorageController : WebApiController
	{
		readonly RmtQueryService _rmtQueryService;
		readonly Configuration _configuration;

		public StorageController(RmtQueryService rmtQueryService, Configuration config)
		{
			_rmtQueryService = rmtQueryService;
			_configuration   = config;
		}

		/// <summary>
		/// Returns null on success, and callers continue only then. On failure it returns a
		/// response carrying the error value and any query error.
		/// </summary>
		async Task<RmtSimpleResponse<object>> SwitchToMediaTab()
		{
			var switchResult = await _rmtQueryService.Query<SwitchTabRequest, RmtSimpleResponse<SwitchTabResult>>(new SwitchTabRequest() { TabType = SwitchTabType.MediaManager }, _configuration.RmtLongTimeout);
			// An error (a timeout too) or any result other than Ok counts as failure.
			if (switchResult.Error != null || switchResult.Data != SwitchTabResult.Ok)
				return new RmtSimpleResponse<object>() { Data = ChangeRecordingStateResult.Error, Error = switchResult.Error};

			return null;
		}

		[Route(EmbedIO.HttpVerbs.Get, "/status")]
		public Task<RmtSimpleResponse<StorageStatusInfo>> GetStatus()
		{
			return _rmtQueryService.Query<StorageStatusRequest, RmtSimpleResponse<StorageStatusInfo>>(new StorageStatusRequest(), _configuration.RmtShortTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/start_copy")]
		public async Task<RmtSimpleResponse<object>> StartCopy([JsonData] StartUploadRequest request)
		{
			var tabSwitch = await SwitchToMediaTab();
			if (tabSwitch != null)
				return tabSwitch;

			// The tab switch uses the long timeout, but starting the copy uses the short one.
			return await _rmtQueryService.Query<StartUploadRequest, RmtSimpleResponse<object>>(request, _configuration.RmtShortTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/stop_copy")]
		public Task<RmtSimpleResponse<object>> StopCopy()
		{
			return _rmtQueryService.Query<StopUploadRequest, RmtSimpleResponse<object>>(new StopUploadRequest(), _configuration.RmtShortTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/stop_export")]
		public Task<RmtSimpleResponse<object>> StopExport()
		{
			return _rmtQueryService.Query<StopExportRequest, RmtSimpleResponse<object>>(new StopExportRequest(), _configuration.RmtShortTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/start_export")]
		public async Task<RmtSimpleResponse<object>> StartExport([JsonData] StartExportRequest request)
		{
			var tabSwitch = await SwitchToMediaTab();
			if (tabSwitch != null)
				return tabSwitch;

			return await _rmtQueryService.Query<StartExportRequest, RmtSimpleResponse<object>>(request, _configuration.RmtShortTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/delete_scene")]
		public async Task<RmtSimpleResponse<object>> DeleteScene([JsonData] DeleteStorageSceneRequest request)
		{
			var tabSwitch = await SwitchToMediaTab();
			if (tabSwitch != null)
				return tabSwitch;

			// Deletion uses the long timeout.
			return await _rmtQueryService.Query<DeleteStorageSceneRequest, RmtSimpleResponse<object>>(request, _configuration.RmtLongTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/delete_recording")]
		public async Task<RmtSimpleResponse<object>> DeleteRecording([JsonData] DeleteStorageRecordingRequest request)
		{
			var tabSwitch = await SwitchToMediaTab();
			if (tabSwitch != null)
				return tabSwitch;

			return await _rmtQueryService.Query<DeleteStorageRecordingRequest, RmtSimpleResponse<object>>(request, _configuration.RmtLongTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Post, "/set_lts_path")]
		public async Task<RmtSimpleResponse<object>> SetLtsPath([JsonData] SetStoragePathRequest request)
		{
			var tabSwitch = await SwitchToMediaTab();
			if (tabSwitch != null)
				return tabSwitch;

			return await _rmtQueryService.Query<SetStoragePathRequest, RmtSimpleResponse<object>>(request, _configuration.RmtLongTimeout);
		}

		[Route(EmbedIO.HttpVerbs.Get, "/list")]
		public Task<RmtSimpleResponse<StorageListInfo>> EnumerateStorage([QueryField] StorageType storageType)
		{
			// The query sends a media location converted from the storage type, not the type
			// itself.
			var location = StorageTypeHelper.ToMediaLocation(storageType);
			return _rmtQueryService.Query<StorageListRequest, RmtSimpleResponse<StorageListInfo>>(new StorageListRequest() { Location = location }, _configuration.RmtLongTimeout);
		}
	}
}
