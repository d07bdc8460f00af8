/*
 * Serves the dashboard's web pages and JSON endpoints for monitored displays, covering chart
 * counts, profiles, tags, schedules, users and chart preferences; each action builds DTOs and
 * passes them to a new ServerHandler. Two process-wide cache entries hold the shared monitor
 * state: "serverModel" (the MonitorDto list) and "webModel" (the DisplayModel list that CastModel
 * builds from it). Dashboard fills both entries, Refresh blanks them to force a reload, and
 * GetMonitorUpdate merges feed updates into them and pushes counts and rows to every browser
 * through the SignalR hub. Tag actions change the server first, then start a background thread
 * that edits the cached lists under the static updateLock. Nearly every action catches all
 * exceptions, logs them, and returns a false flag or an empty model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using IXVEVO.Displays.CommandEngine.DashBoardStatus;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.DTO.DashBoardStatus;
using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Log;
using IXVEVO.Hinch.Server.Web.Common;
using IXVEVO.Hinch.Server.Web.Filters;
using IXVEVO.Hinch.Server.Web.Models;
using IXVEVO.Hinch.Server.Web.ViewModels;
using IXVEVO.Hinch.Server.Web.WebHub;
using LumenWorks.Framework.IO.Csv;
using Microsoft.AspNet.SignalR;
using Unity;

namespace IXVEVO.Hinch.Server.Web.Controllers
{
    /// <summary>
    ///     Dashboard Controller
    /// </summary>
    [Authorize]
    [CheckSessionTimeOut]
    public class DashboardController : Controller
    {
        /// <summary>
        /// Static, so one lock is shared by every controller instance and by the static tag
        /// threads. GetMonitorUpdate, AddTagToModel, RemoveTagFromModel and
        /// RemoveMultipleTagsFromModel take it before touching the cached monitor lists. The
        /// request actions that read or replace those cache entries do not take it.
        /// </summary>
        internal readonly static object updateLock = new object();
        /// <summary>
        /// Taken once from UnityConfig and shared by all instances and static methods. Actions log
        /// Verbose start and end markers, and log errors with the full exception text.
        /// </summary>
        private readonly static ILogger logger = UnityConfig.LoggerInstance;

        /// <summary>
        /// Per-request working copy of the display rows. Actions that reload from the server assign
        /// it, but only Dashboard writes it back to the "webModel" cache entry.
        /// </summary>
        private List<DisplayModel> webMonitorModels = new List<DisplayModel>();

        /// <summary>
        /// Per-request working copy of the monitor list. It comes from the "serverModel" entry when
        /// that holds a non-empty list, and otherwise from ServerHandler.GetAllMonitors. The tag
        /// and schedule actions use it to look up a single monitor.
        /// </summary>
        private List<MonitorDto> serverMonitorModels = new List<MonitorDto>();

        /// <summary>
        ///     Constructor of Dashboard Controller
        /// </summary>
        public DashboardController()
        {
            // CommonSettings.ThemeValue is static and changed by ChangeTheme, so after a change
            // every later request puts the same theme into ViewData.
            ViewData["Theme"] = CommonSettings.ThemeValue;
            ViewBag.Version = GetServerVersion();
        }

        /// <summary>
        /// Renders the Dashboard view
        /// </summary>
        /// <returns></returns>
        [RouteAttribute("Dashboard")]
        public ActionResult Dashboard()
        {
            // Created before the try so the view always receives a model. If a step below throws,
            // the view gets whatever was filled in so far, possibly with no charts and no counts.
            var dashboardStatusViewModel = new DashboardStatusModel();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Dashboard - start");
                var serverHandler = new ServerHandler();
                // Reloads from the server when the entry is missing, holds the empty string that
                // Refresh stores, or is not a non-empty MonitorDto list. A non-list gives null
                // from as, and ?? true forces the reload. An empty list gives Any() false, whose
                // negation is true, so it reloads too. Only a list with at least one monitor takes
                // the cached path.
                if ((HttpRuntime.Cache["serverModel"] == null || HttpRuntime.Cache["serverModel"].ToString() == "") ||
                    (!(HttpRuntime.Cache["serverModel"] as List<MonitorDto>)?.Any() ?? true))
                {
                    // The fetched list is converted at once, so both working lists describe the
                    // same monitors before they are cached.
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                }
                else
                {
                    // If the webModel entry is not a DisplayModel list, as yields null, and the
                    // null check further down skips the group assignment.
                    serverMonitorModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    webMonitorModels = HttpRuntime.Cache["webModel"] as List<DisplayModel>;
                }

                // Both entries are written back on every visit, so the cached DisplayModel list
                // always matches the cached MonitorDto list. GetMonitorUpdate merges feed updates
                // only when both entries hold lists.
                HttpRuntime.Cache["serverModel"] = serverMonitorModels;
                HttpRuntime.Cache["webModel"] = webMonitorModels;

                var adGroupModels = new List<ADModel>();
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Dashboard - GetAdGroup called");
                // Groups are read from the returned users and flattened into adGroupModels below;
                // the user list itself is not kept.
                var users = serverHandler.GetADGroup();
                // Preferences are keyed by the session's UserName. The list is sorted in place by
                // ChartOrderNo, so charts enter the model in display order.
                var userPreferences = serverHandler.GetUserPreferences(Session["UserName"] as string);
                userPreferences.Sort((x, y) => x.ChartOrderNo.CompareTo(y.ChartOrderNo));

                foreach (var userPreference in userPreferences)
                {
                    // Only the first preference for each chart kind is kept. Because the list is
                    // already sorted, that is the one with the lowest ChartOrderNo: orders 2 and 5
                    // for the same chart keep order 2.
                    if (!dashboardStatusViewModel.DashboardCharts.Any(x => x.DashboardChartEnum == userPreference.DashChart)
)
                    {
                        var chartOrderModel = new ChartOrderModel();
                        chartOrderModel.DashboardChartEnum = userPreference.DashChart;
                        // IsVisible is stored as an integer; only the value 1 counts as visible,
                        // and any other value hides the chart.
                        chartOrderModel.IsVisible = userPreference.IsVisible == 1;
                        chartOrderModel.ChartOrder = userPreference.ChartOrderNo;
                        chartOrderModel.ChartType = userPreference.ChartType;

                        dashboardStatusViewModel.DashboardCharts.Add(chartOrderModel);
                    }
                }

                foreach (var user in users)
                {
                    foreach (var adGroup in user.AdGroups)
                    {
                        // Group ids are deduplicated across all users. A group listed by several
                        // users appears once, with the friendly name from the first user that
                        // lists it.
                        var ad = new ADModel();
                        if (!adGroupModels.Any(x => x.AdId == adGroup.AdGroupId))
                        {
                            ad.AdId = adGroup.AdGroupId;
                            ad.AdName = adGroup.GroupFriendlyName;
                            adGroupModels.Add(ad);
                        }
                    }
                }

                // The group list is attached to the first display row only. That row belongs to
                // the cached list object, so the assignment is also visible through the cache.
                if (webMonitorModels != null && webMonitorModels.Count > 0)
                {
                    webMonitorModels.First().UserDto = adGroupModels;
                }

                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational,
                    "DashboardController::Dashboard - GetChartCounts called");
                // Counts come from the full monitor list, cached or freshly loaded, so the first
                // render shows totals of the same shape that later receiveCount pushes replace.
                dashboardStatusViewModel.DashBoardStatusDTO = GetChartCounts(serverMonitorModels);
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose,
                   "DashboardController::Dashboard - End");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            return View(dashboardStatusViewModel);
        }

        /// <summary>
        /// Upload Option Added into Maintenance
        /// </summary>
        /// <param name="formCollection"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult Upload(FormCollection formCollection)
        {
            // Holds the result of the last CSV file processed, overwriting earlier files' results.
            // It stays false when no .csv file is posted.
            bool uploaded = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Upload - start");
                // Every posted file is examined in order and non-CSV files are skipped. An
                // exception in any file ends the loop, so later files are not processed.
                for (var i = 0; i < Request.Files.Count; i++)
                {
                    var file = Request.Files[i];
                    if (file != null)
                    {
                        var fileName = file.FileName;

                        // The extension test is case-sensitive, so a file ending in .CSV is
                        // skipped without error.
                        if (fileName.EndsWith(".csv"))
                        {
                            var onBoards = new List<OnBoardMonitorDto>();
                            var stream = file.InputStream;
                            var dataTable = new DataTable();
                            // The second argument marks the first row as a header, which is what
                            // lets rows be read by column name below.
                            using (var csvReader = new CsvReader(new System.IO.StreamReader(stream), true))
                            {
                                // DataTable.Load reads every row into memory at once, naming
                                // columns from the header row.
                                dataTable.Load(csvReader);
                            }

                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                // Each row needs Manufacturer, ModelNumber and SerialNumber
                                // columns; a missing column makes the indexer throw, which ends
                                // the upload with false. Every onboarded monitor starts as
                                // Unknown, and other columns are ignored.
                                var onBoardMonitorDto = new OnBoardMonitorDto
                                {
                                    DisplayStatus = DisplayStatus.Unknown,
                                    Manufacture = dataRow["Manufacturer"].ToString(),
                                    ModelName = dataRow["ModelNumber"].ToString(),
                                    SerialNumber = dataRow["SerialNumber"].ToString(),
                                };

                                onBoards.Add(onBoardMonitorDto);
                            }

                            var serverHandler = new ServerHandler();
                            // The whole file is sent in one call; a file with only a header sends
                            // an empty list.
                            uploaded = serverHandler.SaveOnboardMonitors(onBoards);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Upload - End");

            // A one-item Tuple serializes as an object with a single Item1 property, the shape the
            // JSON actions here use for their result flag.
            return Json(new Tuple<bool>(uploaded));
        }

        /// <summary>
        /// ChangeTheme Method that used to change Dark and Light Mode
        /// </summary>
        /// <param name="theme"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ChangeTheme(string theme)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ChangeTheme - start");
                // The value is stored without validation and, being static, replaces the theme for
                // every user; the response is always true.
                CommonSettings.ThemeValue = theme;
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose,
                "DashboardController::ChangeTheme - End");
            return Json(new Tuple<bool>(true));
        }

        /// <summary>
        /// Maintenance Method that render to Maintenance View
        /// </summary>
        /// <returns>Maintenance View</returns>
        public ActionResult Maintenance()
        {
            // The view always receives a list: one MaintenanceModel on success, none if a step
            // throws.
            var maintenances = new List<MaintenanceModel>();
            var maintenanceModel = new MaintenanceModel();
            var profileModels = new List<ProfileModel>();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Maintenance -Start");
                var serverHandler = new ServerHandler();
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Maintenance - GetAllProfiles - Start");
                var serverModels = serverHandler.GetAllProfiles();

                //empty profile for create new option
                var newProfile = new ProfileModel
                {
                    ProfileId = 0,
                    ProfileUniqueName = "createNewOption",
                    ProfileName = "",
                    ProfileFeatures = new List<Feature>()
                };
                // Placed first so the create-new option heads the list. Its unique name is the
                // marker NewProfilePartial tests to skip loading features. A server profile with
                // that same unique name would be dropped by the duplicate check below.
                profileModels.Add(newProfile);
                foreach (var profile in serverModels)
                {
                    // Profiles are deduplicated by ProfileUniqueName, keeping the first returned.
                    // Features are left empty here and loaded per profile by NewProfilePartial.
                    if (!profileModels.Any(x => x.ProfileUniqueName == profile.ProfileUniqueName))
                    {
                        var profileModel = new ProfileModel
                        {
                            ProfileId = profile.ProfileId,
                            ProfileUniqueName = profile.ProfileUniqueName,
                            ProfileName = profile.ProfileName,
                            ProfileFeatures = new List<Feature>()
                        };
                        profileModels.Add(profileModel);
                    }

                }
                maintenanceModel.ProfileModel = profileModels;
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Maintenance - GetAllProfiles - End");

                // Tags go to the view exactly as the server returns them.
                var tagModels = serverHandler.GetAllTags();
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Maintenance - GetAllTags - Start");
                maintenanceModel.TagModel = tagModels;
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Maintenance - GetAllTags - End");
                var onBoardDtos = new List<OnBoardMonitorDto>();
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Maintenance - GetAllOnBoardMonitors - Start");
                // Onboarding candidates are the cached monitors whose status is anything but On.
                // When the cache entry is not a list, ?. skips FindAll and the candidate list
                // stays empty.
                var onBoards = (HttpRuntime.Cache["serverModel"] as List<MonitorDto>)?.FindAll(
                    x => x.DisplayStatus != DisplayStatus.On);
                if (onBoards != null)
                {
                    foreach (var onboard in onBoards)
                    {
                        // IsOnBoarded always starts false here, and ModelName is read through each
                        // cached monitor's Model reference.
                        var onBoardDto = new OnBoardMonitorDto()
                        {
                            DisplayStatus = onboard.DisplayStatus,
                            Manufacture = onboard.Manufacture,
                            SerialNumber = onboard.SerialNumber,
                            ModelName = onboard.Model.ModelName,
                            IsOnBoarded = false
                        };
                        onBoardDtos.Add(onBoardDto);
                    }
                }
                
                maintenanceModel.OnBoardDtos = onBoardDtos;
                // The candidate list is also cached process-wide under "OnboardModel" and replaced
                // on every visit to this page.
                HttpRuntime.Cache["OnboardModel"] = onBoardDtos;
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::Maintenance - GetAllOnBoardMonitors - End");

                maintenances.Add(maintenanceModel);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Maintenance - End");
            return View(maintenances);
            
        }

        [ValidateHeaderAntiForgeryToken]
        public JsonResult GetProfiles()
        {

            // Same listing as Maintenance without the create-new placeholder; on failure the
            // client gets an empty array. Json without AllowGet refuses GET requests, so this
            // answers POST only.
            var profileModels = new List<ProfileModel>();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetProfiles - Start");
                var serverHandler = new ServerHandler();
                var serverModels = serverHandler.GetAllProfiles();

                foreach (var profile in serverModels)
                {
                    if (!profileModels.Any(x => x.ProfileUniqueName == profile.ProfileUniqueName))
                    {
                        var profileModel = new ProfileModel
                        {
                            ProfileId = profile.ProfileId,
                            ProfileUniqueName = profile.ProfileUniqueName,
                            ProfileName = profile.ProfileName,
                            ProfileFeatures = new List<Feature>()
                        };
                        profileModels.Add(profileModel);
                    }

                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetProfiles - End");
            return Json(profileModels);
        }

        /// <summary>
        /// renders New Profile partial view
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="profileName"></param>
        /// <param name="profileUniqueName"></param>
        /// <returns></returns>
        public ActionResult NewProfilePartial(string profileId, string profileName, string profileUniqueName)
        {

            // The partial view always gets a list. It is empty when a step throws, and holds one
            // model with no profiles when the create-new option is chosen.
            var maintenances = new List<MaintenanceModel>();
            var maintenanceModel = new MaintenanceModel();
            var profileModels = new List<ProfileModel>();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::NewProfilePartial - Start");
                var profileModel = new ProfileModel();
                // For the create-new marker nothing is loaded, so the form opens blank. Any other
                // value needs a numeric profileId, or Convert.ToInt64 throws and the empty list is
                // rendered.
                if (profileUniqueName != "createNewOption")
                {
                    var serverHandler = new ServerHandler();
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::NewProfilePartial - GetProfileFeatureValue - Start");
                    // Feature values are requested with FeatureValueType.Profile, the same type
                    // that SaveProfile and UpdateProfile write.
                    var serverModels = serverHandler.GetProfileFeatureValue(Convert.ToInt64(profileId),
                       FeatureValueType.Profile);

                    profileModel.ProfileFeatures = new List<Feature>();
                    foreach (var featureValueDto in serverModels)
                    {
                        var feature = new Feature
                        {
                            FeatureValueId = featureValueDto.FeatureValueId,
                            FeatureEnum = featureValueDto.Feature.FeatureEnum
                        };
                        // Volume values are translated into an index string from "0" to "8". Every
                        // other feature's raw numeric value is sent as its string form.
                        switch (featureValueDto.Feature.FeatureEnum)
                        {
                            case FeatureEnum.Volume:

                                // Each listed stored value maps to one index string: a stored 860
                                // becomes "1" and 829 becomes "8". Any unlisted value, 0 included,
                                // falls to the default and shows as "0", the same as 822.
                                switch (featureValueDto.Value)
                                {
                                    case 822:
                                        feature.FeatureValue = "0";
                                        break;
                                    case 860:
                                        feature.FeatureValue = "1";
                                        break;
                                    case 823:
                                        feature.FeatureValue = "2";
                                        break;
                                    case 824:
                                        feature.FeatureValue = "3";
                                        break;
                                    case 825:
                                        feature.FeatureValue = "4";
                                        break;
                                    case 826:
                                        feature.FeatureValue = "5";
                                        break;
                                    case 827:
                                        feature.FeatureValue = "6";
                                        break;
                                    case 828:
                                        feature.FeatureValue = "7";
                                        break;
                                    case 829:
                                        feature.FeatureValue = "8";
                                        break;
                                    default:
                                        feature.FeatureValue = "0";
                                        break;
                                }

                                break;
                            default:
                                feature.FeatureValue = Convert.ToString(featureValueDto.Value);
                                break;
                        }

                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::NewProfilePartial - GetProfileFeatureValue - End");
                        profileModel.ProfileFeatures.Add(feature);
                    }

                    // Id, name and unique name are echoed from the request, not read back from the
                    // server.
                    profileModel.ProfileId = Convert.ToInt64(profileId);
                    profileModel.ProfileName = profileName;
                    profileModel.ProfileUniqueName = profileUniqueName;
                    profileModels.Add(profileModel);
                }

                maintenanceModel.ProfileModel = profileModels;
                maintenances.Add(maintenanceModel);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::NewProfilePartial - End");
            return PartialView(maintenances);
        }

        /// <summary>
        /// Will be saved in temp data for understanding the selection from the chart
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="filterName"></param>
        /// <param name="operatorFilter"></param>
        /// <param name="initialValue"></param>
        /// <param name="finalValue"></param>
        /// <returns></returns>
        public JsonResult FilterChart(string filter, string filterName, string operatorFilter,
            string initialValue, string finalValue)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::FilterChart - Start");
                // TempData keeps these values until a later request reads them, which carries the
                // chart selection to the next page. Each call overwrites all five keys, storing
                // null for any argument left out.
                TempData["filter"] = filter;
                TempData["filtername"] = filterName;
                TempData["operatorfilter"] = operatorFilter;
                TempData["initialvalue"] = initialValue;
                TempData["finalvalue"] = finalValue;
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::FilterChart - End");
            return Json(new Tuple<bool>(true));
        }

        /// <summary>
        ///  saves the adjusted values into json after passing data to the server
        /// </summary>
        /// <param name="adjustValues"></param>
        /// <param name="profileName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SaveProfile(List<AdjustValues> adjustValues, string profileName)
        {
            // Stays false when any conversion fails or the server call throws.
            var profileSaved = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveProfile - Start");
                var newGuid = Guid.NewGuid();
                // A new GUID's 16 bytes give a 24-character Base64 unique name ending in "==",
                // which may contain '+' or '/'. Unlike SaveTag, those characters are kept here.
                var profileUniqueName = Convert.ToBase64String(newGuid.ToByteArray());
                var profileDto = new List<ProfileDto>()
                {
                    new ProfileDto
                    {
                        // New profiles carry ProfileId -1, and each feature value carries TypeId
                        // -1, where UpdateProfile sends the real id. Both go through the same
                        // ServerHandler.SaveProfile call.
                        ProfileId = -1,
                        ProfileName = profileName,
                        ProfileUniqueName = profileUniqueName,
                        ProfileType = ProfileType.Preferred,
                        IsValid = true
                    }
                };
                var featureValueDtos = new List<FeatureValueDto>();
                foreach (var adjustValue in adjustValues)
                {
                    var featureValueDto = new FeatureValueDto()
                    {
                        TypeId = -1,
                        Type = FeatureValueType.Profile,
                        Feature = new FeatureDto()
                        {
                            FeatureEnum = adjustValue.Id
                        }
                    };
                    // The literal "false" marks a feature switched off, sent as value 0 with
                    // IsValid false. Any other text must parse as a UInt16: "45" becomes 45, while
                    // "70000" or "abc" throws and the whole save returns false.
                    if (adjustValue.Value != "false")
                    {
                        featureValueDto.Value = Convert.ToUInt16(adjustValue.Value);
                        featureValueDto.IsValid = true;
                    }
                    else
                    {
                        featureValueDto.Value = 0;
                        featureValueDto.IsValid = false;
                    }

                    featureValueDtos.Add(featureValueDto);
                }
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveProfile - command sent to server");
                var serverHandler = new ServerHandler();
                // The profile list always holds exactly one profile, and its feature values go
                // with it in the same call.
                profileSaved = serverHandler.SaveProfile(profileDto, featureValueDtos);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveProfile - End");
            return Json(new Tuple<bool>(profileSaved));
        }

        /// <summary>
        /// Update profile operation
        /// </summary>
        /// <param name="adjustValues"></param>
        /// <param name="profileName"></param>
        /// <param name="profileId"></param>
        /// <param name="profileUniqueName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult UpdateProfile(List<AdjustValues> adjustValues, string profileName, string profileId,string profileUniqueName)
        {
            // Builds the same payload as SaveProfile but keeps the caller's profile id and unique
            // name, so the payload names the existing profile instead of a new one.
            bool profileSaved = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateProfile - Start");
                var profileDto = new List<ProfileDto>()
                {
                    new ProfileDto
                    {
                        // profileId must be numeric; otherwise this throws before any feature is
                        // converted, and the result is false.
                        ProfileId = Convert.ToInt64(profileId),
                        ProfileName = profileName,
                        ProfileUniqueName = profileUniqueName,
                        ProfileType = ProfileType.Preferred,
                        IsValid = true
                    }
                };
                var featureValueDtos = new List<FeatureValueDto>();
                foreach (var adjustValue in adjustValues)
                {
                    var featureValueDto = new FeatureValueDto()
                    {
                        TypeId = Convert.ToInt64(profileId),
                        Type = FeatureValueType.Profile,
                        Feature = new FeatureDto()
                        {
                            FeatureEnum = adjustValue.Id
                        }
                    };
                    // Same off marker and UInt16 conversion as SaveProfile.
                    if (adjustValue.Value != "false")
                    {
                        featureValueDto.Value = Convert.ToUInt16(adjustValue.Value);
                        featureValueDto.IsValid = true;
                    }
                    else
                    {
                        featureValueDto.Value = 0;
                        featureValueDto.IsValid = false;
                    }
                    // Each adjusted value also carries the FeatureValueId that NewProfilePartial
                    // placed on the loaded feature, tying the update to the stored value.
                    featureValueDto.FeatureValueId = Convert.ToInt64(adjustValue.FeatureValueId);

                    featureValueDtos.Add(featureValueDto);
                }
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateProfile - Command send to server");
                var serverHandler = new ServerHandler();
                profileSaved = serverHandler.SaveProfile(profileDto, featureValueDtos);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateProfile - End");
            return Json(new Tuple<bool>(profileSaved));
        }

        /// <summary>
        /// delete profile
        /// </summary>
        /// <param name="profileUniqueName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteProfile(string profileUniqueName)
        {
            var deleteStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteProfile - Start");
                var serverHandler = new ServerHandler();
                // Deletion is by unique name only. The flag is the server's answer, and the cached
                // models are not touched.
                deleteStatus = serverHandler.DeleteProfile(profileUniqueName);
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController:: DeleteProfile - Command sent to server");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteProfile - End");
            return Json(new Tuple<bool>(deleteStatus));
        }

        /// <summary>
        /// This method will execute only after receiving the feed from the server.
        /// the method will reside in code permanently
        /// </summary>
        /// <param name="monitorDtos"></param>
        public void GetMonitorUpdate(List<MonitorDto> monitorDtos)
        {
            // The shared lock keeps this merge from interleaving with the tag threads that edit
            // the same cached list. All state comes from HttpRuntime.Cache, not from this
            // instance's fields.
            lock (updateLock)
            {
                try
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate - Start");
                    var webModels = HttpRuntime.Cache["webModel"] as List<DisplayModel>;
                    var serverModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    // Updates are dropped while either entry is missing or still holds Refresh's
                    // empty string, because as yields null for a string. Later updates apply once
                    // Dashboard has repopulated the cache.
                    if (webModels != null && serverModels != null)
                    {
                        foreach (var monitorDto in monitorDtos)
                        {
                            
                            var isNewMonitor = true;
                            // Monitors are matched by SerialNumber alone: a match replaces the
                            // cached entry in place, and a new serial is appended. A cache of A
                            // and B receiving B' and C becomes A, B', C. The cached list itself is
                            // edited, so the change is visible before the reassignment below.
                            for (int i = 0; i < serverModels.Count; i++)
                            {
                                if (monitorDto.SerialNumber == serverModels[i].SerialNumber)
                                {
                                    isNewMonitor = false;
                                    serverModels[i] = monitorDto;
                                    break;
                                }
                            }
                            if (isNewMonitor)
                            {
                                serverModels.Add(monitorDto);
                            }
                        }
                        
                        // Only the incoming monitors are converted for the display-status push, so
                        // receiveData carries just the changed rows. The cached DisplayModel list
                        // is rebuilt from the whole merged list.
                        var castedModel = CastModel(monitorDtos);
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate- CastModel - Start");
                        //update the display page model
                        webModels = CastModel(serverModels);
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate- CastModel - End");

                        var context = GlobalHost.ConnectionManager.GetHubContext<SignalRHub>();
                        // Counts are taken over the merged list, so every browser gets totals for
                        // all known monitors, not just the changed ones.
                        var chartCounts = GetChartCounts(serverModels);
                        // Clients.All is dynamic, so receiveCount and receiveData are resolved as
                        // client method names at run time rather than checked by the compiler.
                        context.Clients.All.receiveCount(chartCounts);
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate - Data send to Dashboard page");
                        context.Clients.All.receiveData(castedModel);
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate - Data send to DisplayStatus page");
                        // The cache entries are rewritten only after both pushes. If a push
                        // throws, the server list is already edited in place but webModel keeps
                        // its previous rows.
                        HttpRuntime.Cache["webModel"] = webModels;
                        HttpRuntime.Cache["serverModel"] = serverModels;
                    }
                }
                catch (Exception e)
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                }

                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetMonitorUpdate - End");
            }
        }
        
        /// <summary>
        /// It gets chart counts from updated data packets
        /// </summary>
        /// <param name="monitorList"></param>
        /// <returns></returns>
        public DashBoardStatusDto GetChartCounts(List<MonitorDto> monitorList)
        {
            // Each monitor adds one to a bucket of each of the four charts. An exception part-way
            // returns the counts gathered so far.
            var dashBoardStatusDto = new DashBoardStatusDto();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts - Start");
                dashBoardStatusDto.DisplayStatus = new DisplayStatusDto();
                dashBoardStatusDto.BackLightHours = new BackLightHoursDto();
                dashBoardStatusDto.Manufacture = new ManufactureDto();
                dashBoardStatusDto.YearOfManufacture = new YearOfManufactureDto();

                // A null list throws at once and an empty one returns all-zero counts; in both
                // cases every sub-DTO has already been created.
                foreach (var monitor in monitorList)
                {
                    #region DisplayStatus

                    // Only On counts as on; Unknown, Lost, Disconnected and any other status go to
                    // DisconnectedCount.
                    if (monitor.DisplayStatus == DisplayStatus.On)
                    {
                        dashBoardStatusDto.DisplayStatus.OnCount++;
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts - on count added" + dashBoardStatusDto.DisplayStatus.OnCount);
                    }
                    else
                    {
                        dashBoardStatusDto.DisplayStatus.DisconnectedCount++;
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts - " + monitor.DisplayStatus + dashBoardStatusDto.DisplayStatus.DisconnectedCount);
                    }


                    #endregion DisplayStatus

                    #region BackLightHours

                    // Bands are tested from the lowest threshold up and the first match wins.
                    // Hours below OneMonthHours count only in OneMonthCount, though they are also
                    // below every later threshold. Hours at or above OneYearHours go to
                    // AboveOneYearCount.
                    if (monitor.BackLightHours < Constants.OneMonthHours)
                    {
                        dashBoardStatusDto.BackLightHours.OneMonthCount++;
                    }
                    else if (monitor.BackLightHours < Constants.ThreeMonthHours)
                    {
                        dashBoardStatusDto.BackLightHours.ThreeMonthCount++;
                    }
                    else if (monitor.BackLightHours < Constants.SixMonthHours)
                    {
                        dashBoardStatusDto.BackLightHours.SixMonthCount++;
                    }
                    else if (monitor.BackLightHours < Constants.OneYearHours)
                    {
                        dashBoardStatusDto.BackLightHours.UpToOneYearCount++;
                    }
                    else if (monitor.BackLightHours >= Constants.OneYearHours)
                    {
                        dashBoardStatusDto.BackLightHours.AboveOneYearCount++;
                    }
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts - back light hours end ");
                    #endregion BackLightHours

                    #region Manufacturers

                    // && binds tighter than ||, so each null-check-and-compare pair is a separate
                    // test. ToUpper makes the codes case-insensitive, so "del" and "DEL" match
                    // alike. The first branch gathers three codes into one counter, and a null or
                    // unlisted code counts as other.
                    if (monitor.Manufacture != null && monitor.Manufacture.ToUpper() == "IXVEVO" ||
                        monitor.Manufacture != null && monitor.Manufacture.ToUpper() == "HPN"
                        || monitor.Manufacture != null && monitor.Manufacture.ToUpper() == "HWP")
                    {
                        dashBoardStatusDto.Manufacture.HpMonitorCount++;
                    }
                    else if (monitor.Manufacture != null && monitor.Manufacture.ToUpper() == "DEL")
                    {
                        dashBoardStatusDto.Manufacture.DellMonitorCount++;
                    }
                    else if (monitor.Manufacture != null && monitor.Manufacture.ToUpper() == "LEN")
                    {
                        dashBoardStatusDto.Manufacture.LenovoMonitorCount++;
                    }
                    else
                    {
                        dashBoardStatusDto.Manufacture.OtherMonitorCount++;
                    }

                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts -YoM start");
                    #endregion Manufacturers

                    #region YearOfManufacturers
                    // With the current year as N: a null YoM or one below N-9 counts as Others;
                    // N-9 and N-8 as TenYearCount; N-7 and N-6 as EightYearCount; N-5 and N-4 as
                    // SixYearCount; N-3 and N-2 as FourYearCount; N-1, N and anything later as
                    // TwoYearCount.
                    if (monitor.YoM == null || Convert.ToInt32(monitor.YoM) < DateTime.Now.AddYears(-9).Year)
                    {
                        dashBoardStatusDto.YearOfManufacture.Others++;
                    }
                    else if (monitor.YoM != null && Convert.ToInt32(monitor.YoM) <= DateTime.Now.AddYears(-8).Year)
                    {
                        dashBoardStatusDto.YearOfManufacture.TenYearCount++;
                    }
                    else if (monitor.YoM != null && Convert.ToInt32(monitor.YoM) <= DateTime.Now.AddYears(-6).Year)
                    {
                        dashBoardStatusDto.YearOfManufacture.EightYearCount++;
                    }
                    else if (monitor.YoM != null && Convert.ToInt32(monitor.YoM) <= DateTime.Now.AddYears(-4).Year)
                    {
                        dashBoardStatusDto.YearOfManufacture.SixYearCount++;
                    }
                    else if (monitor.YoM != null && Convert.ToInt32(monitor.YoM) <= DateTime.Now.AddYears(-2).Year)
                    {
                        dashBoardStatusDto.YearOfManufacture.FourYearCount++;
                    }
                    else
                    {
                        dashBoardStatusDto.YearOfManufacture.TwoYearCount++;
                    }

                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts -YearOfManufacture end ");

                    #endregion YearOfManufacturers
                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetChartCounts - End");
            return dashBoardStatusDto;
        }

        /// <summary>
        /// This method casts data packets into web models
        /// </summary>
        /// <param name="serverModels"></param>
        /// <returns></returns>
        public static List<DisplayModel> CastModel(List<MonitorDto> serverModels)
        {
           // Being static, it is callable from the static tag threads as well as from actions.
           // Rows are appended one at a time, so if a monitor throws part-way the caller gets the
           // rows converted before it. A null list gives an empty list.
           logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::CastModel - Start");
            var webModels = new List<DisplayModel>();
            try
            {
                foreach (var monitorDto in serverModels)
                {
                    var displayModel = new DisplayModel();
                    // Only On is shown as "ON"; Lost, Disconnected and every other status become
                    // "Not Connected".
                    if (monitorDto.DisplayStatus == DisplayStatus.On)
                    {
                        displayModel.DisplayStatus = "ON";
                    }
                    else if (monitorDto.DisplayStatus == DisplayStatus.Lost)
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }
                    else if (monitorDto.DisplayStatus == DisplayStatus.Disconnected)
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }
                    else
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }
                    displayModel.Manufacturer = monitorDto.Manufacture;
                    // HostPc and Model are read without null checks, so a monitor missing either
                    // ends the conversion there. Location and PartNumber fall back to "Unknown"
                    // when absent or empty.
                    displayModel.HostName = monitorDto.HostPc.MachineName;
                    // Power consumption and purchase date are fixed values here, not read from the
                    // monitor.
                    displayModel.PowerConsumption = 0;
                    // Convert.ToInt32 turns a null value into 0 for both year of manufacture and
                    // backlight age.
                    displayModel.YearOfManufacture = Convert.ToInt32(monitorDto.YoM);
                    displayModel.BackLightAge = Convert.ToInt32(monitorDto.BackLightHours);
                    displayModel.SerialNumber = monitorDto.SerialNumber;
                    displayModel.MonitorId = monitorDto.MonitorId;
                    displayModel.PartNumber = string.IsNullOrEmpty(monitorDto.PartNumber) ? "Unknown" : monitorDto.PartNumber;
                    displayModel.PhysicalLocation = monitorDto.Location == null || string.IsNullOrEmpty(monitorDto.Location.LocationName) ? "Unknown" : monitorDto.Location.LocationName;
                    displayModel.HostIp = monitorDto.HostPc.HostIp;
                    displayModel.ModelNumber = monitorDto.Model.ModelName;
                    displayModel.PurchaseDate = "Unknown";
                    displayModel.UserName = monitorDto.LastActiveUserName;
                    displayModel.Tags = monitorDto.TagDtOs;
                    displayModel.isLegacy = monitorDto.IsLegacy;
                    // Each monitor feature becomes a Feature with an empty value. Its sub-features
                    // are found by scanning the monitor's whole SubFeatures list for a matching
                    // MonitorFeatureId, so the work grows with features times sub-features.
                    // IsSubFeature turns true at the first match and stays false when there is
                    // none.
                    foreach (var monitorFeature in monitorDto.MonitorFeatures)
                    {
                        var feature = new Feature()
                        {
                            FeatureEnum = monitorFeature.Feature.FeatureEnum,
                            FeatureName = monitorFeature.Feature.FeatureName,
                            FeatureValue = "",
                            IsSubFeature = false,
                            FeatureType = monitorFeature.Feature.FeatureType
                        };
                        
                        foreach (var subFeature in monitorDto.SubFeatures)
                        {
                            if (subFeature.MonitorFeature.MonitorFeatureId == monitorFeature.MonitorFeatureId)
                            {
                                var subFeatureModel = new SubFeature()
                                {
                                    SubFeatureEnum = subFeature.SubFeatureEnum,
                                    SubFeatureValue = "",
                                    SubFeatureName = subFeature.SubFeatureName
                                };
                                feature.SubFeature.Add(subFeatureModel);
                                feature.IsSubFeature = true;
                            }
                        }
                        
                        displayModel.Feature.Add(feature);
                    }
                    webModels.Add(displayModel);
                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::CastModel - End");
            return webModels;
        }

        /// <summary>
        /// Add tag into database
        /// </summary>
        /// <param name="tagName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SaveTag(string tagName)
        {
            // Stays false on any exception. The cached monitor models are not touched, since the
            // new tag is on no monitor yet.
            var saveTagStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveTag - Start");
                // The 16 GUID bytes encode to 24 Base64 characters ending in "==". Removing every
                // '/', '+' and '=' leaves 22 characters or fewer, so unique names vary slightly in
                // length.
                var newGuid = Guid.NewGuid();
                //To get rid of '+' and '/' in tagNameUnique as it interferes with the sql statement delete from the database
                var tagUniqueName = Regex.Replace(Convert.ToBase64String(newGuid.ToByteArray()), "[/+=]", "");
                var tag = new TagDto();
                var tagList = new List<TagDto>();

                tag.TagName = tagName;
                tag.TagUniqueName = tagUniqueName;
                var serverHandler = new ServerHandler();
                tagList.Add(tag);
                // A TagDto without a TagId goes through the same SaveTag call that UpdateTag uses
                // with an id.
                saveTagStatus = serverHandler.SaveTag(tagList); 
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveTag - Command send to server");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveTag - End");
            return Json(new Tuple<bool>(saveTagStatus));
        }

        /// <summary>
        /// Delete tag from to Database
        /// </summary>
        /// <param name="tagUniqueName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteTag(string tagUniqueName)
        {
            // Stays false on failure; the cached models are cleaned only after the server reports
            // success.
            var deleteStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteTag - Start");
                var serverHandler = new ServerHandler();
                var tag = new TagDto { TagUniqueName = tagUniqueName};
                var tagDtOs = new List<TagDto>() {tag};
                // The server call takes only the unique name; the TagDto list built above is for
                // the background cleanup.
                deleteStatus = serverHandler.DeleteTag(tagUniqueName);
                if (deleteStatus)
                {
                    // Wrapped in a one-element object array because RemoveMultipleTagsFromModel,
                    // shared with DeleteMultipleTags, reads its list from index 0.
                    object tagObject = new object[] { tagDtOs }; // Creating array of objects to pass multiple objects as parameter
                    Thread threadDeleteTag = new Thread(new ParameterizedThreadStart(RemoveMultipleTagsFromModel));
                    // The thread is started and not awaited, so the response can return before the
                    // cached models lose the tag. The cleanup waits on updateLock.
                    threadDeleteTag.Start(tagObject);
                }
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteTag - End");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            return Json(new Tuple<bool>(deleteStatus));
        }

        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteMultipleTags(List<string> tagList)
        {

            var deleteStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteMultipleTags - Start");
                var serverHandler = new ServerHandler();
                // Names are joined with '~' into one string for a single server call:
                // ["a","b","c"] is sent as "a~b~c", and a single name is sent unchanged. An empty
                // or null list makes this throw, and the action returns false.
                var tagUniqueName = tagList.Aggregate((x, y) => x + "~" + y);
                var tagDtOs = new List<TagDto>() ;

                // The names are also kept as separate TagDtos so the background cleanup can strip
                // each one from every cached monitor.
                foreach (var tag in tagList)
                {
                    var tagDto = new TagDto { TagUniqueName = tag };
                    tagDtOs.Add(tagDto);
                }
                deleteStatus = serverHandler.DeleteTag(tagUniqueName);

                if (deleteStatus)
                {
                    object tagObject = new object[] { tagDtOs }; // Creating array of objects to pass multiple objects as parameter
                    Thread threadDeleteTag = new Thread(new ParameterizedThreadStart(RemoveMultipleTagsFromModel));
                    threadDeleteTag.Start(tagObject);
                }
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteMultipleTags - End");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            return Json(new Tuple<bool>(deleteStatus));
        }
                
        /// <summary>
        /// Get all tags from database
        /// </summary>
        /// <returns></returns>
        public JsonResult GetTags()
        {
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetTags - Start");
            // Stays null when the server call throws, so the client receives a JSON null.
            List<TagDto> serverModels = null;
            try
            {
                var serverHandler = new ServerHandler();
                serverModels = serverHandler.GetAllTags();
                // The tag list is also kept in the session under "tagList" and replaced on each
                // call.
                Session["tagList"] = serverModels;
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::GetTags - End");
            return Json(serverModels);
        }
        
        /// <summary>
        /// Remove tag from monitor in Database
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="tagUniqueName"></param>
        /// <param name="monitorId"></param>
        /// <param name="serialNumber"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult RemoveTag(string tagId, string tagUniqueName,string monitorId,string serialNumber, int count)
        {
            // Stays false when the monitor lookup or the server call fails.
            bool removeTagStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTag - Start");
                var serverHandler = new ServerHandler();
                var monitorList = new List<MonitorDto>();
                var tagDto = new TagDto { TagId = Convert.ToInt64(tagId), TagUniqueName = tagUniqueName };
                var tagList = new List<TagDto>() { tagDto };

                // Uses the cached list when it is a non-empty MonitorDto list. Otherwise it
                // reloads into this request's fields only, without writing the cache.
                if (HttpRuntime.Cache["serverModel"] != null && HttpRuntime.Cache["serverModel"] as List<MonitorDto> != null && (HttpRuntime.Cache["serverModel"] as List<MonitorDto>).Any())
                {
                    serverMonitorModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }
                else
                {
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                }

                // With count equal to Constants.SingleMonitor, one monitor is looked up by both id
                // and serial. Any other count uses the selection stored in the session under
                // "modellist".
                if (count == Constants.SingleMonitor)
                {
                    // First throws when no monitor matches, ending the action with false. The ??
                    // fallback to an empty MonitorDto applies only when the working list itself is
                    // null.
                    var model = serverMonitorModels?.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber) ?? new MonitorDto();
                    monitorList.Add(model);
                }
                else
                {
                    // The session selection is read and stored back unchanged. When it is absent,
                    // monitorList becomes null and is passed to the server as is.
                    monitorList = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitorList;
                }
                // The tag is removed on the server first; the cached models are edited only after
                // it reports success.
                removeTagStatus = serverHandler.RemoveTag(monitorList, tagList);
                if (removeTagStatus)
                {
                    // Index 0 holds the monitor list and index 1 the tag, the order
                    // RemoveTagFromModel reads them in.
                    object[] tagObject = { monitorList, tagDto };// Creating array of objects to pass multiple objects as parameter
                    Thread threadDeleteTag = new Thread(new ParameterizedThreadStart(RemoveTagFromModel));
                    threadDeleteTag.Start(tagObject);
                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTag - End");
            return Json(new Tuple<bool>(removeTagStatus));
        }

        /// <summary>
        /// update tag from database
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="tagUniqueName"></param>
        /// <param name="tagName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult UpdateTag(string tagId, string tagUniqueName, string tagName)
        {
            // Sends the tag with its existing id and unique name through SaveTag, so only the name
            // text differs. The cached monitor models are not edited here.
            bool updateStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateTag - Start");
                var serverHandler = new ServerHandler();
                var tagList = new List<TagDto>()
                {
                    new TagDto
                    {
                        // A non-numeric tagId throws here and the action returns false.
                        TagId = Convert.ToInt64(tagId),
                        TagUniqueName = tagUniqueName,
                        TagName = tagName
                    }
                };
                updateStatus = serverHandler.SaveTag(tagList);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateTag - End");
            return Json(new Tuple<bool>(updateStatus));
        }

        /// <summary>
        /// Apply tag into Database
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="tagUniqueName"></param>
        /// <param name="tagName"></param>
        /// <param name="monitorId"></param>
        /// <param name="serialNumber"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ApplyTag(string tagId, string tagUniqueName,string tagName, string monitorId,string serialNumber, int count)
        {
            // Selects monitors by the same rule as RemoveTag, asks the server to attach the tag,
            // and on success adds it to the cached models on a background thread.
            bool applyTagStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ApplyTag - Start");
                var serverHandler = new ServerHandler();
                var monitorList = new List<MonitorDto>();
                var tag = new TagDto { TagId = Convert.ToInt64(tagId), TagUniqueName = tagUniqueName, TagName = tagName };
                var tagList = new List<TagDto>() { tag };
                if (HttpRuntime.Cache["serverModel"] != null && HttpRuntime.Cache["serverModel"] as List<MonitorDto> != null && (HttpRuntime.Cache["serverModel"] as List<MonitorDto>).Any())
                {
                    serverMonitorModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }
                else
                {
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                }
                if (count == Constants.SingleMonitor)
                {
                    // There is no empty-monitor fallback here. A null working list makes model
                    // null, and a missing match makes First throw, returning false.
                    var model = serverMonitorModels?.First(
                        x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitorList.Add(model);
                }
                else
                {
                    monitorList = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitorList;
                }

                // The tag is attached on the server first; the cache is edited only after success.
                applyTagStatus = serverHandler.ApplyTag(monitorList, tagList);
                if (applyTagStatus)
                {
                    // Index 0 holds the monitors and index 1 the tag, matching what AddTagToModel
                    // reads.
                    object[] tagObject = { monitorList, tag };// Creating array of objects to pass multiple objects as parameter
                    Thread threadAddTag = new Thread(new ParameterizedThreadStart(AddTagToModel));
                    threadAddTag.Start(tagObject);
                }
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }
            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ApplyTag - End");
            return Json(new Tuple<bool>(applyTagStatus));
        }

        /// <summary>
        /// Runs on its own thread outside any request, so it reaches shared state only through
        /// HttpRuntime.Cache. Under updateLock it appends the tag to every cached monitor whose
        /// SerialNumber matches a selected one, then rebuilds webModel from the whole list. The tag
        /// is appended without a check, so applying it twice lists it twice.
        /// </summary>
        public static void AddTagToModel(object tagObject)
        {
            lock (updateLock)
            {
                try
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::AddTagToModel - Start");
                    // The argument must be an array with the monitor list at index 0 and the tag
                    // at index 1. Any other shape makes a cast throw, which is logged and leaves
                    // the cache unchanged.
                    Array arg = (Array)tagObject;
                    var monitorList = (List<MonitorDto>)arg.GetValue(0);// Retrieving first parameter
                    var tagDTO = (TagDto)arg.GetValue(1); // Retrieving second parameter 
                    // Matching runs against the cached objects, so it is the cached monitors' tag
                    // lists that change, not the selected ones.
                    var serverModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    foreach (var monitor in monitorList)
                    {
                        // When the cache holds no list, nothing is added. CastModel then receives
                        // null and returns an empty list, so webModel becomes empty.
                        if (serverModels != null)
                            foreach (var dto in serverModels)
                            {
                                if (monitor.SerialNumber == dto.SerialNumber)
                                {
                                    dto.TagDtOs.Add(tagDTO);
                                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational, "DashboardController::AddTagToModel - Tag added to model");
                                }
                            }
                    }
                    // Display rows are rebuilt from the full cached list so their Tags reflect the
                    // change.
                    HttpRuntime.Cache["webModel"] = CastModel(serverModels);
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::AddTagToModel - End");
                }
                catch (Exception e)
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                }
            }
        }

        /// <summary>
        /// Mirrors AddTagToModel: removes from each matching cached monitor every tag with the
        /// given unique name, duplicates included, then rebuilds webModel.
        /// </summary>
        public static void RemoveTagFromModel(object tagObject)
        {
            lock (updateLock)
            {
                try
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTagFromModel - Start");
                    Array arg = (Array)tagObject;
                    var monitorList = (List<MonitorDto>)arg.GetValue(0);// Retrieving first parameter
                    var tagDTO = (TagDto)arg.GetValue(1); // Retrieving second parameter 
                    var serverModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    foreach (var monitor in monitorList)
                    {
                        if (serverModels != null)
                            foreach (var dto in serverModels)
                            {
                                if (monitor.SerialNumber == dto.SerialNumber)
                                {
                                    // Only TagUniqueName is compared; the tag id sent by the
                                    // client plays no part here.
                                    dto.TagDtOs.RemoveAll(x => x.TagUniqueName == tagDTO.TagUniqueName);
                                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Informational,
                                        "DashboardController::RemoveTagFromModel - Tag removed from model");
                                }
                            }
                    }
                    HttpRuntime.Cache["webModel"] = CastModel(serverModels);
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTagFromModel - End");
                }
                catch (Exception e)
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                }
            }
        }

        /// <summary>
        /// Takes the one-element array built by DeleteTag and DeleteMultipleTags and strips each
        /// named tag from every cached monitor, since tag deletion carries no monitor selection.
        /// </summary>
        public static void RemoveMultipleTagsFromModel(object tagObject)
        {
            lock (updateLock)
            {
                try
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTagFromModel - Start");
                    Array arg = (Array)tagObject;
                    var tagDTOs = (List<TagDto>)arg.GetValue(0); // Retrieving first parameter 
                    var serverModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    foreach (var tag in tagDTOs)
                    {
                        // ?. skips removal when the cache holds no list; otherwise ForEach visits
                        // every monitor once per deleted tag.
                        serverModels?.ForEach(monitor => monitor.TagDtOs.RemoveAll(x => x.TagUniqueName == tag.TagUniqueName));
                    }
                    // As in the other tag threads, rows are rebuilt from the full list, or set to
                    // an empty list when the cache holds none.
                    HttpRuntime.Cache["webModel"] = CastModel(serverModels);
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::RemoveTagFromModel - End");
                }
                catch (Exception e)
                {
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                }
            }
        }

        /// <summary>
        /// Save scheduled option in Database
        /// </summary>
        /// <param name="repeatDays"></param>
        /// <param name="startTime"></param>
        /// <param name="isEndDateNone"></param>
        /// <param name="endDate"></param>
        /// <param name="powerOff"></param>
        /// <param name="occurs"></param>
        /// <param name="monitorId"></param>
        /// <param name="serialNumber"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SaveSchedule(string repeatDays, string startTime, bool isEndDateNone, string endDate,
            string powerOff, string occurs,
            string monitorId, string serialNumber, int count)
        {
            // Stays false when no monitor is On, when a conversion or enum parse throws, or when
            // the server call fails.
            var scheduleStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveSchedule - Start");
                var splittedDayList = new List<string>();
                if (!string.IsNullOrEmpty(repeatDays))
                {
                    // Days are split on commas without trimming. "Monday,Wednesday" yields two
                    // names, while "Monday, Wednesday" yields " Wednesday", which matches no case
                    // below.
                    splittedDayList = repeatDays.Split(',').ToList();
                }
                
                // startTime is parsed with the server's current culture; an unparseable value
                // throws and the action returns false.
                var sTime = Convert.ToDateTime(startTime);
                DateTime? eDate = null;
                // An end date counts as absent when isEndDateNone is true or it arrives as null,
                // "", "--" or "NaN-NaN-NaN". Otherwise the date gets a fixed 11:59:00 PM time,
                // covering the whole end day.
                if (!isEndDateNone && endDate != null && endDate != "--" && endDate != "NaN-NaN-NaN" && endDate != "")
                {
                    eDate = Convert.ToDateTime(endDate + " 11:59:00 PM");
                }

                // Comparing a null DateTime? with < gives false, so schedules without an end date
                // always pass. An end date whose 11:59 PM has passed, such as yesterday's, returns
                // false at once.
                if (eDate < DateTime.Now)
                {
                    return Json(new Tuple<bool>(false));
                }

                var serverHandler = new ServerHandler();
               
                var monitorList = new List<MonitorDto>();
                var schedulerList = new List<SchedulerDto>();
                if (HttpRuntime.Cache["serverModel"] != null && HttpRuntime.Cache["serverModel"] as List<MonitorDto> != null && (HttpRuntime.Cache["serverModel"] as List<MonitorDto>).Any())
                {
                    serverMonitorModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }
                else
                {
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                }
                // Monitor selection follows the rule of RemoveTag and ApplyTag; a missing match
                // makes First throw.
                if (count == Constants.SingleMonitor)
                {
                    var model = serverMonitorModels?.First(
                        x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitorList.Add(model);

                }
                else
                {
                    monitorList = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitorList;
                }
                // A null session selection skips scheduling, leaving the result false.
                if (monitorList != null)
                    foreach (var monitor in monitorList)
                    {
                        // Only monitors currently On get a schedule; others are skipped without
                        // notice, and if none is On no server call is made.
                        if (monitor.DisplayStatus == DisplayStatus.On)
                        {
                            var schedulerDto = new SchedulerDto();
                            var newGuid = Guid.NewGuid();
                            // A fresh name is built the same way as tag names but is used only
                            // when the monitor has no schedule yet.
                            var schedulerUniqueName = Regex.Replace(Convert.ToBase64String(newGuid.ToByteArray()), "[/+=]", "");
                            var schedulerDTOList = serverHandler.GetSchedule(monitor.MonitorId);
                            // A monitor that already has schedules reuses the first one's unique
                            // name instead of a new one.
                            if (schedulerDTOList != null && schedulerDTOList.Count > 0)
                            {
                                schedulerDto.SchedulerUniqueName = schedulerDTOList.FirstOrDefault()?.SchedulerUniqueName ??
                                                                   schedulerUniqueName;
                            }
                            else
                            {
                                schedulerDto.SchedulerUniqueName = schedulerUniqueName;
                            }
                            schedulerDto.StartTime = sTime;
                            schedulerDto.EndDate = eDate;
                            schedulerDto.IsEndDateNone = isEndDateNone;
                            schedulerDto.Monitor = monitor;
                            // Both enum names are parsed ignoring letter case. An unknown name
                            // throws and ends the whole save with false.
                            schedulerDto.PowerOption = (SubVcpFunction)Enum.Parse(typeof(SubVcpFunction), powerOff, true);
                            schedulerDto.OccursType = (OccursType)Enum.Parse(typeof(OccursType), occurs, true);

                            // Starts as null so the first day assigns directly. For a nullable,
                            // null | day stays null, which is why each case tests for null before
                            // OR-ing. "Monday,Friday" gives Monday | Friday.
                            DaysOfWeek? weekResult = null;

                            foreach (var day in splittedDayList)
                            {
                                switch (day)
                                {
                                    case "Sunday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Sunday
                                            : weekResult | DaysOfWeek.Sunday;
                                        break;
                                    case "Monday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Monday
                                            : weekResult | DaysOfWeek.Monday;
                                        break;
                                    case "Tuesday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Tuesday
                                            : weekResult | DaysOfWeek.Tuesday;
                                        break;
                                    case "Wednesday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Wednesday
                                            : weekResult | DaysOfWeek.Wednesday;
                                        break;
                                    case "Thursday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Thursday
                                            : weekResult | DaysOfWeek.Thursday;
                                        break;
                                    case "Friday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Friday
                                            : weekResult | DaysOfWeek.Friday;
                                        break;
                                    case "Saturday":
                                        weekResult = weekResult == null
                                            ? DaysOfWeek.Saturday
                                            : weekResult | DaysOfWeek.Saturday;
                                        break;
                                }
                            }

                            // When no day name matched, DaysOfWeek keeps whatever default the new
                            // SchedulerDto holds.
                            if (weekResult != null)
                                schedulerDto.DaysOfWeek = (DaysOfWeek) weekResult;
                            schedulerList.Add(schedulerDto);
                        }
                    }

                if (schedulerList != null && schedulerList.Count > 0)
                {
                    // All On monitors are saved in one call.
                    scheduleStatus = serverHandler.SaveSchedule(schedulerList);
                }
                
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveSchedule - Command send to server");
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveSchedule - End");
            return Json(new Tuple<bool>(scheduleStatus));
        }

        /// <summary>
        /// delete schedule
        /// </summary>
        /// <param name="monitorId"></param>
        /// <param name="serialNumber"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteSchedule(string monitorId, string serialNumber, int count)
        {
            // Holds the result of the last delete call. Monitors without a schedule leave it
            // unchanged, so it stays false when none has one.
            var scheduleStatus = false;
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteSchedule - Start");
                var serverHandler = new ServerHandler();
                
                var monitorList = new List<MonitorDto>();
                if (HttpRuntime.Cache["serverModel"] != null && HttpRuntime.Cache["serverModel"] as List<MonitorDto> != null && (HttpRuntime.Cache["serverModel"] as List<MonitorDto>).Any())
                {
                    serverMonitorModels = HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }
                else
                {
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                }
                if (count == Constants.SingleMonitor)
                {
                    // A null working list adds a null monitor, whose MonitorId read below throws,
                    // and the action returns false.
                    var model = serverMonitorModels?.First(
                        x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitorList.Add(model);

                }
                else
                {
                    monitorList = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitorList;
                }

                if (monitorList != null)
                    foreach (var monitor in monitorList)
                    {
                        // Only the first schedule returned per monitor is deleted, by its unique
                        // name.
                        var scheduleDtoList = serverHandler.GetSchedule(monitor.MonitorId);
                        if (scheduleDtoList != null && scheduleDtoList.Count > 0 &&
                            scheduleDtoList.FirstOrDefault()?.SchedulerUniqueName != null)
                        {
                            scheduleStatus = serverHandler.DeleteSchedule(
                                scheduleDtoList.FirstOrDefault()?.SchedulerUniqueName);
                            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteSchedule - Command send to server");
                        }
                    }
                
                
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteSchedule - End");
            return Json(new Tuple<bool>(scheduleStatus));
        }

        /// <summary>
        /// It work start and end date filter in Scheduler. there is no use of filters so that Server datetime is shared
        /// </summary>
        /// <returns></returns>
        public JsonResult GetServerDateTime()
        {
            // Uses the server's local clock, so the scheduler's date filters work in server time;
            // a server time of 2:05 PM gives "14:05". The '/' in the date format is replaced by
            // the current culture's date separator. Json here uses the default that refuses GET.
            var timeNow = DateTime.Now;
            var timeFormat = "HH:mm";
            var dateFormat = "MM/dd/yyyy";
            
            var timeString = timeNow.ToString(timeFormat);
            var dateString = timeNow.ToString(dateFormat);
            return Json(new Tuple<bool,string,string> (true,timeString,dateString));
        }

        /// <summary>
        /// renders Settings page
        /// </summary>
        /// <returns></returns>
        public ActionResult SettingsPartial()
        {
            // Created before the try so the partial always gets a model, possibly incomplete if a
            // step throws.
            var settingsModel = new SettingsModel();
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SettingsPartial - Start");
                var serverHandler = new ServerHandler();
                var loginStatus = Session["user"] as LoginStatusDto;
                // All users are fetched before the session check below and also stored in the
                // session under "HinchUsers".
                var users = serverHandler.GetAllUsers();

                var user = new UserModel();
                var exportModel =  new ExportModel();

                if (loginStatus == null)
                {
                    // With no login status in the session, the request is redirected to the login
                    // page instead of rendering the partial.
                    return RedirectToAction("Login", "Login");
                }
                
                Session["HinchUsers"] = users;
                // Only the default user receives the full user list; other users see just their
                // own record.
                if (loginStatus.User.IsDefaultUser)
                {
                    user.WebUsers = users;
                }

                // The session's LoginStatusDto is updated in place with the fresh record of the
                // same name, so later reads of Session["user"] see it. If no user matches, User
                // becomes null and the export check below throws, leaving the blank export
                // settings.
                loginStatus.User = users.Find(x => x.UserName == loginStatus.User.UserName);
                user.UserDto = loginStatus.User;
                settingsModel.ExportModel = new ExportModel();
                settingsModel.UserModel = user;

                if (loginStatus.User.ExportChartFields != null && loginStatus.User.ExportChartFields.Length > 0)
                {
                    // Field names are compared case-insensitively and unknown names are ignored.
                    // "SerialNumber,hostip" sets SerialNumberField and HostIpField and leaves the
                    // other six false.
                    var exportFields = loginStatus.User.ExportChartFields.Split(',').ToList();
                    foreach (var field in exportFields)
                    {
                        if (field.ToLower() == "DisplayStatus".ToLower())
                        {
                            exportModel.DisplayStatusField = true;
                        }
                        if (field.ToLower() == "Manufacturer".ToLower())
                        {
                            exportModel.ManufacturerField = true;
                        }
                        if (field.ToLower() == "ModelNumber".ToLower())
                        {
                            exportModel.ModelNoField = true;
                        }
                        if (field.ToLower() == "SerialNumber".ToLower())
                        {
                            exportModel.SerialNumberField = true;
                        }

                        if (field.ToLower() == "HostIP".ToLower())
                        {
                            exportModel.HostIpField = true;
                        }

                        if (field.ToLower() == "UserName".ToLower())
                        {
                            exportModel.UserNameField = true;
                        }

                        if (field.ToLower() == "BackLightAge".ToLower())
                        {
                            exportModel.BackLightAgeField = true;
                        }

                        if (field.ToLower() == "HostName".ToLower())
                        {
                            exportModel.HostNameField = true;
                        }

                    }
                }
                
                // Unlike Dashboard, preferences are neither sorted nor deduplicated here, so
                // charts appear in the server's order.
                var userPreferences = serverHandler.GetUserPreferences(Session["UserName"] as string);
                foreach (var userPreference in  userPreferences)
                {
                    var chartModel = new ChartOrderModel();
                    chartModel.DashboardChartEnum = userPreference.DashChart;
                    if (userPreference.IsVisible == 1)
                    {
                        chartModel.IsVisible = true;
                    }
                    else
                    {
                        chartModel.IsVisible = false;
                    }
                    settingsModel.ChartModel.Add(chartModel);
                }

                // The blank ExportModel set earlier is replaced only here, so a failure in between
                // leaves every export field false.
                settingsModel.ExportModel = exportModel;
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
            }

            logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SettingsPartial - End");
            return PartialView(settingsModel);
        }

        /// <summary>
        /// apply export settings of users
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="checkedFields"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ApplyExportSettings(string userName, List<string> checkedFields)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ApplyExportSettings - Start");
                var serverHandler = new ServerHandler();

                var users = serverHandler.GetAllUsers();
                // The caller may change settings as the default user or for their own record. If
                // the session's user is not in the list, Find returns null, the property read
                // throws, and the result is false.
                bool canChange = users.Find(x => x.UserName == Session["UserName"].ToString()).IsDefaultUser ||
                                 Session["UserName"].ToString() == userName;

                if (canChange)
                {
                    var updatedUsers = new List<UserDto>();
                    var loginStatus = Session["user"] as LoginStatusDto;
                    var user = users.Find(x => x.UserName == userName);
                    // Checked names are joined with commas, the format SettingsPartial splits:
                    // ["SerialNumber","HostIP"] is stored as "SerialNumber,HostIP", and an empty
                    // list stores "".
                    user.ExportChartFields = string.Join(",",checkedFields);
                    updatedUsers.Add(user);
                    var isSaved = serverHandler.SaveOrUpdateUser(updatedUsers);
                    // The session copy is refreshed only after a successful save, so
                    // SettingsPartial and later checks see the new fields.
                    if (isSaved && loginStatus != null)
                    {
                        loginStatus.User = user;
                        Session["user"] = loginStatus;
                    }

                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ApplyExportSettings - End");
                    return Json(new Tuple<bool>(isSaved));
                }
                
                return Json(new Tuple<bool>(false));
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
            }
        }

        /// <summary>
        /// save or update user(type:0 -new user save,type:1 -change own password,type 2 -update password forcefully by admin)
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="type"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SaveOrUpdateUser(string userName,string password,int type,string newPassword)
        {
            // The first tuple item is the save result. In the four-item failures, the second item
            // is false only for a weak password, the third only for a wrong current password or
            // unknown user, and the fourth only when new equals old. Success returns three items,
            // and a duplicate new user or a disallowed type returns a one-item false.
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveOrUpdateUser - Start");
                // Complexity is checked first for every type, so a weak new password is reported
                // even when the current password is also wrong.
                var isComplexPassword = ValidatePasswordComplexity(newPassword);
                if (isComplexPassword)
                {
                    var serverHandler = new ServerHandler();
                    var updatedUsers = new List<UserDto>();
                    var users = serverHandler.GetAllUsers();
                    var loginStatus = Session["user"] as LoginStatusDto;
                    // Same permission rule as ApplyExportSettings: the default user, or the
                    // caller's own name.
                    bool canChange = users.Find(x => x.UserName == Session["UserName"].ToString()).IsDefaultUser ||
                                     Session["UserName"].ToString() == userName;

                    if (canChange)
                    {
                        if (type == 1)
                        {
                            var user = users.Find(x => x.UserName == userName);
                            if (user != null)
                            {
                                var salt = user.Salt;
                                // The current password is checked with the user's stored salt; any
                                // entry with IsValidCredentials accepts it.
                                var validationList = serverHandler.GetLogin(userName, password, salt);
                                if (validationList.Any(x => x.IsValidCredentials))
                                {
                                    // Reusing the current password as the new one is refused
                                    // before anything is saved.
                                    if (newPassword == password)
                                    {
                                        return Json(new Tuple<bool, bool, bool, bool>(false, true, true, false));
                                    }
                                    else
                                    {
                                        user.SetPlainPassword(newPassword);
                                        // A successful self-change also clears
                                        // RequiredPasswordChange.
                                        user.RequiredPasswordChange = false;
                                        updatedUsers.Add(user);
                                    }
                                }
                                else
                                {
                                    return Json(new Tuple<bool, bool, bool, bool>(false, true, false,true));
                                }
                            }
                            else
                            {
                                return Json(new Tuple<bool, bool, bool, bool>(false, true, false, true));
                            }
                        }
                        else if (type == 2 && loginStatus.User.IsDefaultUser && loginStatus.User.UserName != userName)
                        {
                            // Type 2 applies only when the default user resets someone else's
                            // password, and skips the current-password check. An unknown target
                            // makes the null record throw, returning the generic failure tuple.
                            var user = users.Find(x => x.UserName == userName);
                            user.SetPlainPassword(newPassword);
                            updatedUsers.Add(user);
                        }
                        else if (type == 0 && loginStatus.User.IsDefaultUser)
                        {
                            // Type 0 creates a user only for the default user and only under an
                            // unused name. New users are web users, not default users, and start
                            // with all eight export fields selected.
                            if (users.Any(x => x.UserName == userName))
                            {
                                return Json(new Tuple<bool>(false));
                            }
                            var user = new UserDto()
                            {
                                UserName = userName,
                                IsDefaultUser = false,
                                IsWebUser = true,
                                ExportChartFields = "SerialNumber,HostName,HostIP,ModelNumber,DisplayStatus,Manufacturer,BackLightAge,UserName"
                            };
                            user.SetPlainPassword(newPassword);
                            updatedUsers.Add(user);
                        }
                        else
                        {
                            return Json(new Tuple<bool>(false));
                        }
                        // updatedUsers holds exactly one user on every path that reaches this
                        // call.
                        var isSaved = serverHandler.SaveOrUpdateUser(updatedUsers);
                        logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::SaveOrUpdateUser - End");
                        return Json(new Tuple<bool, bool, bool>(isSaved, true, true));
                    }
                    return Json(new Tuple<bool, bool, bool, bool>(false, true, true, true));
                }
                return Json(new Tuple<bool, bool, bool, bool>(false, false, true, true));
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool, bool, bool, bool>(false,true, true, true));

            }
        }

        /// <summary>
        /// verifies password has a valid complex password
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool ValidatePasswordComplexity(string password)
        {
            // A password passes with at least 8 characters and at least three of four classes:
            // upper case, lower case, digit, and a character from specialChars. "abcdefg1" meets
            // two and fails, "Abcdefg1" meets three and passes, and "Ab1!" meets four but is too
            // short. A null password throws.
            var isValid = true;
            var criteriaMet = 0;
            // Only these characters count as special; others such as '.', '*' or '&' add to the
            // length but meet no class.
            var specialChars = "@%+\'/!#$^?:,)({}][~-_";

            if (password.Length < 8)
            {
                isValid = false;
            }
            // char.IsUpper, IsLower and IsDigit also accept non-ASCII letters and digits, so those
            // count toward their classes.
            if (password.Any(char.IsUpper)) criteriaMet++;
            if (password.Any(char.IsLower)) criteriaMet++;
            if (password.Any(char.IsDigit)) criteriaMet++;
            if (password.IndexOfAny(specialChars.ToCharArray()) != -1) criteriaMet++;

            if (criteriaMet < 3) { isValid = false; }

            return isValid;
        }

        /// <summary>
        /// deletes user 
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteUser(string userName)
        {
            try {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteUser - Start");
                var serverHandler = new ServerHandler();
                var users = serverHandler.GetAllUsers();

                // Same permission rule as the other user actions, so a non-default user may delete
                // only their own account. A session user missing from the list throws, returning
                // false.
                bool canChange = users.Find(x => x.UserName == Session["UserName"].ToString()).IsDefaultUser ||
                                 Session["UserName"].ToString() == userName;
                if (canChange)
                {
                    var isDeleted = serverHandler.DeleteUser(userName);
                    logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::DeleteUser - End");
                    return Json(new Tuple<bool>(isDeleted));
                }
                
                return Json(new Tuple<bool>(false));
            }
            catch (Exception e)
             {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
             }
        }

        /// <summary>
        /// Refresh data to dashboard
        /// </summary>
        /// <returns>Flag</returns>
        public JsonResult Refresh()
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Refresh - Start");
                //Since server feed does not provide any flag, server model is an old version with legacy flag as first time and webmodel
                //will be casted with cached server model. working as fine. so I created a string inside, it indicates there is either new model
                HttpRuntime.Cache["serverModel"] = "";
                // Both entries become strings, not lists, so Dashboard reloads from the server,
                // GetMonitorUpdate ignores feed updates, and the tag threads find no list until
                // Dashboard runs again.
                HttpRuntime.Cache["webModel"] = "";
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::Refresh - End");
                // AllowGet lets this action answer GET requests; the failure branch uses the
                // default, which refuses them.
                return Json(new Tuple<bool>(true), JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
            }
        }

        /// <summary>
        /// update chart visibility status
        /// </summary>
        /// <param name="checkedFields"> to find the fields that are not checked to make invisible</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult UpdateChartSettings(List<string> checkedFields)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateChartSettings - Start");
                var serverHandler = new ServerHandler();
                // The whole preferences list is edited and saved. Without a LoginStatusDto in the
                // session, it is saved unchanged.
                var userPreferences = serverHandler.GetUserPreferences(Session["UserName"] as string);

                if (Session["user"] is LoginStatusDto loginStatus)
                {
                    var user = loginStatus.User;

                    foreach (var userPreference in userPreferences)
                    {
                        // A chart is visible only if its enum name appears exactly in
                        // checkedFields; a null list hides every chart.
                        if (checkedFields != null && checkedFields.Any(x => x == userPreference.DashChart.ToString()))
                        {
                            userPreference.IsVisible = 1;
                        }
                        else
                        {
                            userPreference.IsVisible = 0;
                        }
                    }

                    if (checkedFields != null)
                    {
                        foreach (var field in checkedFields)
                        {
                            // Checked names with no stored preference are appended, numbered after
                            // the current count: with three stored preferences, two new ones get 4
                            // and 5. They start visible as bar graphs.
                            if (!userPreferences.Any(x => x.DashChart.ToString() == field))
                            {
                                var userPreference = new UserPreferencesDto();
                                userPreference.User = user;
                                userPreference.ChartOrderNo = userPreferences.Count + 1;
                                userPreference.ChartType = ChartType.BarGraph;
                                // A name that does not parse leaves chartName at the enum's
                                // default value, and that value is what gets stored.
                                Enum.TryParse<DashChart>(field, out var chartName);
                                userPreference.DashChart = chartName;
                                userPreference.IsVisible = 1;
                                userPreferences.Add(userPreference);
                            }
                        }
                    }
                }
                

                var isSaved = serverHandler.UpdateChartSettings(userPreferences);
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::UpdateChartSettings - End");
                return Json(new Tuple<bool>(isSaved));
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
            }
        }

        /// <summary>
        /// update the chart visibility status
        /// </summary>
        /// <param name="chartName"></param>
        /// <returns></returns>
        public JsonResult ChartClose(string chartName)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ChartClose - Start");
                var serverHandler = new ServerHandler();
                var userPreferences = serverHandler.GetUserPreferences(Session["UserName"] as string);
                // Only the matching chart is hidden; an unknown name changes nothing, yet the list
                // is still saved.
                foreach (var userPreference in userPreferences)
                {
                    if (chartName == userPreference.DashChart.ToString())
                    {
                        userPreference.IsVisible = 0;
                    }
                }
                var isSaved = serverHandler.UpdateChartSettings(userPreferences);
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ChartClose - End");
                return Json(new Tuple<bool>(isSaved));
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
            }
        }

        /// <summary>
        /// update chart type (horizontal or vertical)
        /// </summary>
        /// <param name="chartName"></param>
        /// <param name="chartType"></param>
        /// <returns></returns>
        public JsonResult ChartSwitch(string chartName, string chartType)
        {
            try
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ChartSwitch - Start");
                var serverHandler = new ServerHandler();
                var userPreferences = serverHandler.GetUserPreferences(Session["UserName"] as string);
                foreach (var userPreference in userPreferences)
                {
                    if (chartName == userPreference.DashChart.ToString())
                    {
                        // The requested type must match an enum name exactly, letter case
                        // included; with no match the chart keeps its current type.
                        var chartTypes = Enum.GetValues(typeof(ChartType)).Cast<ChartType>();
                        foreach (var chart in chartTypes)
                        {
                            if (chart.ToString() == chartType)
                            {
                                userPreference.ChartType = chart;
                            }
                        }
                    }
                }
                var isSaved = serverHandler.UpdateChartSettings(userPreferences);
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Verbose, "DashboardController::ChartSwitch - End");
                return Json(new Tuple<bool>(isSaved));
            }
            catch (Exception e)
            {
                logger.WriteLog(System.Diagnostics.Tracing.EventLevel.Error, e.ToString());
                return Json(new Tuple<bool>(false));
            }
        }

        internal static string GetServerVersion()
        {
            string version = string.Empty;
            try
            {
                version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception e)
            {
                // Failures here go through LogException rather than WriteLog.
                logger.LogException(e);
            }

            version = version.Substring(0, version.Length - 2);
            return version;
        }
    }
}
