/*
 * Serves the local agent/general endpoints. They read and save per-user and per-instrument
 * settings, report service status, start upgrades, stop the service and relay native-app
 * authentication calls. Settings are held both in the shared ICAgentSettingsInstance object, which
 * the running service reads, and in the local database behind ILocalAgentDb. The save endpoints
 * write both copies and publish the in-memory copy before calling UpdateAlmanacState. Every
 * collaborator arrives through the constructor and is stored in a read-only field, and the
 * controller keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http;
using Brimerel.Agent.Service.AgentUpdater;
using Brimerel.Agent.Service.AgentApi.Filters;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Logic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.Service.AgentApi.Controllers
{
  [RoutePrefix("agent/general")]
  public class LocalAppGeneralController : LocalApiControllerBase
  {
    /// <summary>
    /// Source tag passed to RaiseNotifyLogOnly so log entries from this controller can be told
    /// apart.
    /// </summary>
    private const string eventSource = "GeneralController";
    private readonly ILocalAgentDb _localAgentDb;
    private readonly ICheckForWixUpdatesTimer _checkForWixUpdate;
    private readonly ICloudConnectionManager _cloudConnectionManager;
    private readonly IRegisterInstrumentManager _registerInstrumentManager;
    private readonly IAgentServiceStateManager _agentServiceStateManager;
    private readonly IAgentServiceUpgradeManager _agentServiceUpgradeManager;
    private readonly IAgentRemoteSettingsManager _agentRemoteSettingsManager;
    private readonly IProgressNotifier _progressNotifier;
    private readonly IAlmanacStateManager _almanacStateManager;
    private readonly INativeAppAuthenticationManager _nativeAppAuthenticationManager;

    public LocalAppGeneralController(ILocalAgentDb localAgentDb, ICheckForWixUpdatesTimer checkForWixUpdate,
      ICloudConnectionManager connectionManager, IRegisterInstrumentManager registerInstrumentManager,
      IAgentServiceStateManager agentServiceStateManager,
      IAgentServiceUpgradeManager agentServiceUpgradeManager, IAgentRemoteSettingsManager agentRemoteSettingsManager,
      IProgressNotifier progressNotifier, IAlmanacStateManager almanacStateManager, INativeAppAuthenticationManager nativeAppAuthenticationManager)
    {
      _localAgentDb = localAgentDb;
      _checkForWixUpdate = checkForWixUpdate;
      _cloudConnectionManager = connectionManager;
      _registerInstrumentManager = registerInstrumentManager;
      _agentServiceStateManager = agentServiceStateManager;
      _agentServiceUpgradeManager = agentServiceUpgradeManager;
      _agentRemoteSettingsManager = agentRemoteSettingsManager;
      _progressNotifier = progressNotifier;
      _almanacStateManager = almanacStateManager;
      _nativeAppAuthenticationManager = nativeAppAuthenticationManager;
    }

    [HttpGet]
    [Route("usersettings")]
    public IHttpActionResult GetUserSettings()
    {
      // Reads the in-memory settings rather than the database, and answers 400 when none are
      // loaded.
      ICAgentUserSettings userSettings = ICAgentSettingsInstance.UserSettings;
      if (userSettings == null)
      {
        return BadRequest("No user settings found");
      }
      return Ok(userSettings);
    }

    [HttpPost]
    [Route("usersettings")]
    public IHttpActionResult SaveUserSettings([FromBody] ICAgentUserSettings userSettings)
    {
      // The validator returns null for valid settings; otherwise its message is appended to the
      // 400 text.
      var validationResult = Validator.ValidateAgentUserSettings(userSettings);
      if (validationResult != null)
      {
        return BadRequest("AgentService saveusersettings - " + validationResult);
      }

      BoolRestResponse result = new BoolRestResponse();
      // The in-memory copy is replaced first, then persisted under the active username. The
      // returned BoolRestResponse is a new instance with nothing set on it here.
      ICAgentSettingsInstance.UserSettings = userSettings;
      _localAgentDb.UserSettingsDal.Update(ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.UserSettings);

      return Ok(result);
    }

    [HttpPost]
    [Route("usersettings/lastsourcefolder")]
    public IHttpActionResult SaveUserSettingsLastSourceFolder([FromBody] UpdateUserSettingsLastSourceFolderSM data)
    {
      if (data == null)
      {
        return BadRequest("User Settings for Last source folder is null");
      }

      BoolRestResponse result = new BoolRestResponse();
      // Changes the already loaded UserSettings object in place, so settings must have been loaded
      // before this call. Only these two fields change, but the whole object is written back to
      // the database.
      ICAgentSettingsInstance.UserSettings.LastSourceFolder = data.LastSourceFolder;
      ICAgentSettingsInstance.UserSettings.FileUpload = data.FileUpload;
      _localAgentDb.UserSettingsDal.Update(ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.UserSettings);

      return Ok(result);
    }

    [HttpGet]
    [Route("instsettings")]
    public IHttpActionResult GetInstSettings()
    {
      // Unlike GetUserSettings, this reads straight from the database and returns whatever Get
      // yields, with no null check.
      ICAgentInstSettings instSettings = _localAgentDb.InstSettingsDal.Get();
      return Ok(instSettings);
    }

    [HttpPost]
    [Route("instsettings")]
    public IHttpActionResult SaveInstrumentSettings([FromBody] ICAgentInstSettings instSettings)
    {
      var validationResult = Validator.ValidateAgentInstSettings(instSettings);
      if (validationResult != null)
      {
        return BadRequest("AgentService saveinstrumentsettings : " + validationResult);
      }

      BoolRestResponse result = new BoolRestResponse();
      // Real-time chro can't stay on without almanac. For example, a request with IsAlmanacEnabled
      // false and RealTimeChroIsEnabled true is saved with both flags false.
      if (!instSettings.IsAlmanacEnabled)
      {
        instSettings.RealTimeChroIsEnabled = false;
      }
      // Settings are saved and published before UpdateAlmanacState runs, so if that call fails the
      // client gets a 400 while the new settings remain in effect.
      _localAgentDb.InstSettingsDal.Save(instSettings);
      ICAgentSettingsInstance.InstSettings = instSettings;
      var almanacStateResult = _almanacStateManager.UpdateAlmanacState(ICAgentSettingsInstance.InstSettings.IsAlmanacEnabled);
      if (!almanacStateResult.IsSuccess)
      {
        return BadRequest(almanacStateResult.Error);
      }
      

      return Ok(result);
    }

    [HttpGet]
    [Route("almanacState")]
    public IHttpActionResult GetAlmanacState()
    {
      try
      {
        ICAgentInstSettings instSettings = _localAgentDb.InstSettingsDal.Get();
        // Reports the flag stored in the database, not the in-memory copy. Any exception from the
        // read becomes a 400 with its message.
        return Ok(instSettings.IsAlmanacEnabled);
      }
      catch (Exception exception)
      {
        return BadRequest(exception.Message);
      }
    }

    [HttpGet]
    [Route("agentservicestatus")]
    public IHttpActionResult AgentServiceStatus()
    {
      // IsBusy carries the same state value that CheckForUpdates compares against zero.
      AgentServiceStatus status = new AgentServiceStatus
      {
        AgentServiceVersion = AgentAssemblyVersion.CurrentAppVersion(),
        IsInstrumentConnected = ICAgentSettingsInstance.IsFoundationInstalled,
        IsCloudConnectAllowed = _cloudConnectionManager.IsConnectAllowed,
        IsBusy = _agentServiceStateManager.GetAgentServiceState()
      };
      if (status == null)
      {
        return BadRequest("AgentService Status is null");
      }
      return Ok(status);
    }

    [ExcludeFromCodeCoverage]
    [HttpPost]
    [Route("shutdown")]
    public IHttpActionResult Shutdown()
    {
      BoolRestResponse result = new BoolRestResponse();
      // Asks the service host to stop, then answers at once with an empty BoolRestResponse.
      TopShelfServiceControl.RequestStopService();
      return Ok(result);
    }

    [HttpPost]
    [Route("changealmanacstatus")]
    public IHttpActionResult ChangeAlmanacStatus([FromBody] bool enableAlmanac)
    {
      try
      {
        LocalAlmanacStateModel localAlmanacState = new LocalAlmanacStateModel();
        localAlmanacState.isAlmanacEnabled = enableAlmanac;

        // This stored copy is used only when almanac is being disabled, as the source of the two
        // flags that are carried over.
        ICAgentInstSettings instSettings = _localAgentDb.InstSettingsDal.Get();

        // Disabling builds a new settings object. It keeps only AutoUpgradeIsEnabled and
        // RestrictRequestSupportToAdmin from the stored values, turns real-time chro and almanac
        // off, and saves it. Enabling only reloads the stored settings and saves nothing.
        if (!enableAlmanac)
        {
          localAlmanacState.InstrumentSettings = new ICAgentInstSettings()
          {
            RealTimeChroIsEnabled = false,
            AutoUpgradeIsEnabled = instSettings.AutoUpgradeIsEnabled,
            RestrictRequestSupportToAdmin = instSettings.RestrictRequestSupportToAdmin,
            IsAlmanacEnabled = enableAlmanac
          };
          _localAgentDb.InstSettingsDal.Save(localAlmanacState.InstrumentSettings);
        }
        else
        {
          localAlmanacState.InstrumentSettings = _localAgentDb.InstSettingsDal.Get();
        }

        // Published before UpdateAlmanacState, so the in-memory settings stay changed even when
        // that call fails.
        ICAgentSettingsInstance.InstSettings = localAlmanacState.InstrumentSettings;

        var almanacStateResult = _almanacStateManager.UpdateAlmanacState(enableAlmanac);
        if (!almanacStateResult.IsSuccess)
        {
          return BadRequest(almanacStateResult.Error);
        }

        // The response holds both the requested flag and the settings that were just published.
        return Ok(localAlmanacState);
      }
      catch (Exception ex)
      {
        return BadRequest(ex.Message);
      }
    }

    [HttpPost]
    [Route("checkforupdates")]
    public IHttpActionResult CheckForUpdates()
    {
      BoolRestResponse result = new BoolRestResponse();
      // When ShouldRun is false, the endpoint reports success without starting anything.
      if (!ConstructUpdaterArgs.ShouldRun())
      {
        return Ok(result);
      }

      // Any state value above zero counts as busy, and the upgrade is refused with a 400.
      if (_agentServiceStateManager.GetAgentServiceState() > 0)
      {
        return BadRequest("Upgrade could not be completed as the agent service is busy. Try after some time");
      }

      _agentServiceUpgradeManager.UpgradeToLatestVersion(true);

      return Ok(result);
    }

    [HttpGet]
    [Route("checkupgraderequired")]
    public IHttpActionResult CheckIfUpgradeRequired()
    {
      bool isUpgradeRequired = _agentServiceUpgradeManager.GetIsUpgradeRequired();
      return Ok(isUpgradeRequired);
    }

    [ExcludeFromCodeCoverage]
    [HttpPost]
    [Route("opentrayui")]
    public IHttpActionResult OpenTrayUI()
    {
      BoolRestResponse result = new BoolRestResponse();
      // Reuses the rename-instrument notification and sends this marker text as its payload
      // instead of an instrument name.
      _progressNotifier.RaiseNotifyRemoteRenameInstrument("--opentrayui--");
      return Ok(result);
    }

    [ExcludeFromCodeCoverage]
    [HttpPost]
    [Route("sendClientInfo")]
    public IHttpActionResult SendClientInfo([FromBody] HostClientInfo clientInfo)
    {
      // Only a tray UI client changes anything. Auto-upgrade is switched on and saved only when it
      // is off, so repeated calls don't rewrite the database, and this endpoint never switches it
      // off.
      if (clientInfo.IsTrayUI)
      {
        if (!ICAgentSettingsInstance.InstSettings.AutoUpgradeIsEnabled)
        {
          ICAgentSettingsInstance.InstSettings.AutoUpgradeIsEnabled = true;
          _localAgentDb.InstSettingsDal.Save(ICAgentSettingsInstance.InstSettings);
        }
      }

      return Ok();
    }

    [HttpGet]
    [Route("getServiceInfo")]
    public IHttpActionResult GetServiceInfo()
    {
      var serviceInfo = _agentServiceUpgradeManager.CaptureServiceInfo();
      // The null-conditional operators let logging run even when the notifier or the service info
      // is null. The info is returned unchanged, including when it is null.
      _progressNotifier?.RaiseNotifyLogOnly(eventSource, $"Returning : {serviceInfo?.AgentServiceLastUpgradeDate} , {serviceInfo?.AgentServiceVersion}");
      return Ok(serviceInfo);
    }

    [HttpGet]
    [Route("getTokenValue")]
    public IHttpActionResult GetTokenValue()
    {
      var tokenResponse = _nativeAppAuthenticationManager.GetTokenResponse();
      _progressNotifier?.RaiseNotifyLogOnly(eventSource, $"Returning NAA Token response");
      // Only the AccessToken from the token response is sent back to the caller.
      return Ok(tokenResponse.AccessToken);
    }

    [HttpGet]
    [Route("getUserDetailsFromNAA/{token}")]
    public IHttpActionResult GetUserDetailsFromNaa(string token)
    {
      // The token comes from the URL path segment and goes to the authentication manager
      // unchanged.
      var userDetailsFromNaa = _nativeAppAuthenticationManager.GetUserDetails(token);
      _progressNotifier?.RaiseNotifyLogOnly(eventSource, $"Returning NAA user details response");
      return Ok(userDetailsFromNaa);
    }

    [HttpGet]
    [Route("getIsXcalInstalled")]
    public IHttpActionResult GetIsXcalInstalled()
    {
      var isXcalInstalled = _nativeAppAuthenticationManager.GetXcalVersionFromRegistryAndSetForegroundWindow();
      return Ok(isXcalInstalled);
    }

    [HttpGet]
    [Route("stopHttpListener")]
    public IHttpActionResult StopHttpListener()
    {
      BoolRestResponse result = new BoolRestResponse();
      _nativeAppAuthenticationManager.StopHttpListener();
      return Ok(result);
    }

    [HttpPost]
    [Route("saveInstrumentConfig")]
    public IHttpActionResult SaveInstrumentConfiguration([FromBody] List<LocalInstrumentConfiguration> instConfigs)
    {
      // Passes the posted list to DeleteAllAndInsert and returns its result unchanged. No
      // validation or null check happens here.
      var result = _localAgentDb.LocalInstrumentConfigurationDal.DeleteAllAndInsert(instConfigs);
      return Ok(result);
    }
  }
}
