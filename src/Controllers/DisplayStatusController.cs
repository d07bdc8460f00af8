using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Log;
using IXVEVO.Hinch.Server.Web.Common;
using IXVEVO.Hinch.Server.Web.Filters;
using IXVEVO.Hinch.Server.Web.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace IXVEVO.Hinch.Server.Web.Controllers
{
    /// <summary>
    /// With the default MVC controller factory a new instance serves each request, so the fields
    /// below start out empty every time and are filled only by DisplayStatus, SetSession or
    /// CastModel within that request. State meant to outlive a request sits either in
    /// HttpRuntime.Cache, shared by every user of the application, or in the caller's Session.
    /// Authorize lets only authenticated users reach these actions.
    /// </summary>
    [System.Web.Mvc.Authorize]
    [CheckSessionTimeOut]
    /// <summary>
    /// DisplayStatusController is used to get display status model
    /// </summary>
    public class DisplayStatusController : Controller
    {
        /// <summary>
        /// Converted display rows that views and filters work on. DisplayStatus fills it through
        /// CastModel; other actions get it from the "webModel" cache entry through SetSession, and
        /// an action that calls neither sees an empty list.
        /// </summary>
        private List<DisplayModel> webMonitorModels = new List<DisplayModel>();
        /// <summary>
        /// Users with their AD groups, from handler.GetADGroup or the "ADModel" cache entry.
        /// DisplayMonitorPartial narrows this list to one group and then keeps only displays whose
        /// UserName belongs to a user left in it.
        /// </summary>
        private List<UserDto> userDtOs = new List<UserDto>();

        //Quick and dirty fix. If cache does not work, we will fetch this from server
        private List<MonitorDto> serverMonitorModels = new List<MonitorDto>();

        //ServerHandler instance
        private ServerHandler handler = new ServerHandler();

        //Logger instance
        private static readonly ILogger Logger = UnityConfig.LoggerInstance;

        /// <summary>
        /// Runs for every instance, so each request, JSON-only ones included, sets the theme and
        /// asks DashboardController for the server version to put into the view data.
        /// </summary>
        public DisplayStatusController()
        {
            ViewData["Theme"] = CommonSettings.ThemeValue;
            ViewBag.Version = DashboardController.GetServerVersion();
        }

        /// <summary>
        /// Used to get the display monitor details
        /// </summary>
        /// <param name="page">page number of the paginated data</param>
        /// <returns></returns>
        [System.Web.Mvc.Route("DisplayStatus")]
        public ActionResult DisplayStatus(int? page)
        {
            // Renders the full display page. Monitor data comes from the cache when it holds a
            // non-empty list, otherwise from the server; a filter handed over through TempData is
            // then reapplied. Any exception is logged and the page still renders with whatever
            // webMonitorModels holds at that point, which may be the full list or an empty one.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayStatus - start");
                // An absent entry, an empty list or an entry of another type all count as a miss:
                // the ?. and ?? false turn a failed cast into false. For example a cached empty
                // list gives Any() false, the negation true, and the server is queried again, so
                // an empty result is never reused.
                if (System.Web.HttpRuntime.Cache["serverModel"] == null || !((System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>)?.Any() ?? false))
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayStatus - GetAllMonitors - Start");
                    // Static call that goes to the server; on this path nothing is written to the
                    // cache until the end of the try block.
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayStatus - GetAllMonitors - End");
                }
                else
                {
                    serverMonitorModels = System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }

                Session["tokenvalue"] = "";
                // Reading TempData marks each value for deletion at the end of the request, so the
                // filter survives only this one render. Absent text values become empty strings
                // and absent bounds become "0" so Convert.ToInt32 below succeeds; a final bound of
                // 0 means an open upper end in DashboardFilter.
                var currentFilter = TempData["filter"] == null ? "" : TempData["filter"].ToString();
                var filterName = TempData["filtername"] == null ? "" : TempData["filtername"].ToString();
                var operatorFilter = TempData["operatorfilter"] == null ? "" : TempData["operatorfilter"].ToString();
                var initialValue = TempData["initialvalue"] == null ? "0" : TempData["initialvalue"].ToString();
                var finalValue = TempData["finalvalue"] == null ? "0" : TempData["finalvalue"].ToString();
                // The view receives the raw TempData values, which stay null when no filter was
                // passed, rather than the defaulted strings above.
                ViewBag.currentFilter = TempData["filter"];
                ViewBag.filterName = TempData["filtername"];
                ViewBag.operatorFilter = TempData["operatorfilter"];
                ViewBag.initialValue = TempData["initialvalue"];
                ViewBag.finalValue = TempData["finalvalue"];
                // CastModel also refreshes userDtOs, the "ADModel" cache entry and
                // ViewBag.admodellist as side effects.
                webMonitorModels = CastModel(serverMonitorModels);
                // Cached before filtering, so "webModel" holds the unfiltered rows that later
                // partial requests filter again; the filtered list goes only to this view.
                System.Web.HttpRuntime.Cache["webModel"] = webMonitorModels;
                if (!string.IsNullOrEmpty(currentFilter))
                {
                    // A non-numeric bound makes Convert.ToInt32 throw FormatException; the catch
                    // then skips the rest, so the page shows the unfiltered rows assigned just
                    // above and "serverModel" is not rewritten. With bounds "10" and "0" a numeric
                    // filter keeps values from 10 upward.
                    webMonitorModels = DashboardFilter(webMonitorModels, currentFilter, filterName, operatorFilter, Convert.ToInt32(initialValue), Convert.ToInt32(finalValue));
                    ViewBag.dashboardFilter = webMonitorModels;
                }
                else
                {
                    // An empty string rather than a list tells the view that no dashboard filter
                    // is active.
                    ViewBag.dashboardFilter = "";
                }
                // Written last, so any exception before it leaves the cache as it was; on a cache
                // hit this stores the same list back.
                System.Web.HttpRuntime.Cache["serverModel"] = serverMonitorModels;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayStatus - End");
            return View(webMonitorModels);
        }

        /// <summary>
        /// Used to load the dropdownList in filter
        /// </summary>
        /// <param name="value">identifier to switch the filter item are ask</param>
        /// <returns></returns>
        [HttpGet]
        public JsonResult GetDropdownList(int? value)
        {
            // Answers the filter dialog: value 0 gives only "None", 1 the status choices, 2 the
            // manufacturer choices and 3 every tag name from the server. A null or any other value
            // gives data as an empty string instead of a list, as does any exception. "All
            // Displays" heads lists 1 to 3 and is the value DisplayMonitorPartial treats as no
            // restriction.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - start");
                List<string> filterValue = new List<string>();
                switch (value)
                {
                    case 0:
                        filterValue.Add("None");
                        Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - Sending- None");
                        return Json(new { data = filterValue }, JsonRequestBehavior.AllowGet);

                    case 1:
                        filterValue.Add("All Displays");
                        // These strings match the DisplayStatus text CastModel writes, and the
                        // status filters compare against them ignoring case.
                        filterValue.Add("ON");
                        filterValue.Add("Not Connected");
                        Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - Sending - Display status");
                        return Json(new { data = filterValue }, JsonRequestBehavior.AllowGet);

                    case 2:
                        filterValue.Add("All Displays");
                        // Brand names here are mapped to manufacturer codes in
                        // DisplayMonitorPartial and DashboardFilter; "Others" selects displays
                        // whose code matches none of those brands.
                        filterValue.Add("IXVEVO");
                        filterValue.Add("DELL");
                        filterValue.Add("LENOVO");
                        filterValue.Add("Others");
                        Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - Sending - Manufacturer");
                        return Json(new { data = filterValue }, JsonRequestBehavior.AllowGet);
                    case 3:
                        // Tags are fetched from the server on every call, not taken from any
                        // cache.
                        var tags = handler.GetAllTags();
                        filterValue.Add("All Displays");
                        foreach (TagDto tag in tags)
                        {
                            filterValue.Add(tag.TagName);
                        }
                        Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - Sending - tags");
                        return Json(new { data = filterValue }, JsonRequestBehavior.AllowGet);
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - End");
                return Json(new { data = "" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { data = "" }, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public JsonResult GetCommandStatus(string serialNumber)
        {
            // Responds with the full tag list from handler.GetAllTags under data, or with data as
            // an empty string when the call throws.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - start");
                List<string> filterValue = new List<string>();

                var tags = handler.GetAllTags();
                filterValue.Add("All Displays");
                foreach (TagDto tag in tags)
                {
                    filterValue.Add(tag.TagName);
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::GetDropdownList - Sending - tags");
                return Json(new { data = tags }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { data = "" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Populates the display monitor list partial view with the filtered model data
        /// </summary>
        /// <param name="page">current page</param>
        /// <param name="status">selected displaystatus list </param>
        /// <param name="filter">value of the item filterd</param>
        /// <param name="filterName"> name of the filter item</param>
        /// <returns></returns>
        public ActionResult DisplayMonitorPartial(int? page, List<string> status, string filter, string filterName, string operatorFilter, string searchFilter, string initialValue, string finalValue, string adGroupId, string dropdownFilter, string dropdownFilterValue)
        {
            // Renders the display list partial by narrowing the cached rows in a fixed order:
            // dashboard filter, status check boxes, AD group, dropdown filter and search text.
            // Each stage works on the result of the previous one, so all given criteria must hold
            // at once. Every request value is echoed into ViewBag so the partial can redraw the
            // controls as they were.
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - Start");
            List<DisplayModel> dashboardFilter = new List<DisplayModel>();
            try
            {
                ViewBag.status = status;
                ViewBag.filter = filter;
                ViewBag.name = filterName;
                ViewBag.operatorFilter = operatorFilter;
                ViewBag.searchFilter = searchFilter;
                ViewBag.initialValue = initialValue;
                ViewBag.finalValue = finalValue;
                ViewBag.ADGroupId = adGroupId;
                ViewBag.dropdownFilter = dropdownFilter;
                ViewBag.dropdownFilterValue = dropdownFilterValue;
                // Stays an empty string unless the AD group stage below runs, in which case it
                // becomes the narrowed user list.
                ViewBag.ADModel = "";
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - SetSession - Start");
                // Loads webMonitorModels and userDtOs for this request; without it both stay empty
                // and every stage yields nothing.
                SetSession();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - SetSession - End");

                // Empty bounds become "0", the value DashboardFilter reads as an open upper end. A
                // non-numeric bound throws in Convert.ToInt32 below, and the catch leaves
                // dashboardFilter as the empty list it started as.
                string initVal = string.IsNullOrEmpty(initialValue) ? "0" : initialValue;
                string finalVal = string.IsNullOrEmpty(finalValue) ? "0" : finalValue;

                if (!string.IsNullOrEmpty(filter))
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - DashboardFilter - Start");
                    // DashboardFilter also rewrites ViewBag.filter, name, operatorFilter and both
                    // bounds, so after this call the bounds in ViewBag are integers rather than
                    // the strings set above.
                    dashboardFilter = DashboardFilter(webMonitorModels, filter, filterName, operatorFilter, Convert.ToInt32(initVal), Convert.ToInt32(finalVal));
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - DashboardFilter - Start");
                }
                else
                {
                    // A separate list, so the narrowing below never works on the list object held
                    // in the cache.
                    dashboardFilter = webMonitorModels.ToList();
                }

                if (status != null)
                {
                    // status carries any number of entries, empty or null for an unchecked box. A
                    // display passes if its status equals any of them, ignoring case.
                    if (status.Any(x => !string.IsNullOrEmpty(x)))
                    {
                        // CastModel sets DisplayStatus on every row it builds, so ToUpper has a
                        // value to work on for those rows.
                        dashboardFilter = dashboardFilter.Where(x => status.Any(y => y != null && x.DisplayStatus.ToUpper() == y.ToUpper())).ToList();
                        Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - Filtered using display status");
                    }
                }
                // A group id of "0" stands for all groups and leaves both lists untouched.
                if (adGroupId != null && !string.IsNullOrEmpty(adGroupId) && adGroupId != "0")
                {
                    // A user stays if any of their groups has this id. The id is converted inside
                    // the predicate, so a non-numeric value throws before any assignment, and the
                    // catch leaves dashboardFilter as the earlier stages left it.
                    userDtOs = userDtOs.Where((x) => x.AdGroups.Any(y => y.AdGroupId == Convert.ToInt64(adGroupId))).ToList();
                    // Displays are matched to users through UserName, which CastModel takes from
                    // the monitor's last active user name.
                    dashboardFilter = dashboardFilter.Where(x => userDtOs.Any(y => x.UserName == y.UserName)).ToList();
                    ViewBag.ADModel = userDtOs;
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - Filtered using ADGroup");
                }
                // Recognised names are "Status", "Manufacturer" and "Tags"; any other name except
                // "None" changes nothing but is still logged as filtered.
                if (dropdownFilter != null && dropdownFilter != "None")
                {
                    if (dropdownFilter == "Status")
                    {
                        // Exact match apart from case, so a dropdown value "On" keeps rows whose
                        // status is "ON".
                        if (dropdownFilterValue != "All Displays")
                            dashboardFilter = dashboardFilter.Where(x => x.DisplayStatus.ToUpper() == (dropdownFilterValue.ToUpper())).ToList();
                    }
                    else if (dropdownFilter == "Manufacturer")
                    {
                        if (dropdownFilterValue != "All Displays")
                        {
                            // The "IXVEVO" choice covers three manufacturer codes. "Others" is
                            // every code outside the five that are listed by name.
                            if (dropdownFilterValue.ToUpper() == "IXVEVO")
                            {
                                dashboardFilter = dashboardFilter.Where(x => x.Manufacturer.ToUpper() == "IXVEVO" || x.Manufacturer.ToUpper() == "HPN" || x.Manufacturer.ToUpper() == "HWP").ToList();
                            }
                            else if (dropdownFilterValue.ToUpper() == "DELL")
                            {
                                // Brand names chosen in the dropdown map to stored codes: "DELL"
                                // to "DEL", "LENOVO" to "LEN".
                                dashboardFilter = dashboardFilter.Where(x => x.Manufacturer.ToUpper() == "DEL").ToList();
                            }
                            else if (dropdownFilterValue.ToUpper() == "LENOVO")
                            {
                                dashboardFilter = dashboardFilter.Where(x => x.Manufacturer.ToUpper() == "LEN").ToList();
                            }
                            else
                            {
                                // Reached for "Others" and for any unrecognised brand text alike.
                                dashboardFilter = dashboardFilter.Where(x => x.Manufacturer.ToUpper() != "IXVEVO" && x.Manufacturer.ToUpper() != "HPN" && x.Manufacturer.ToUpper() != "HWP" && x.Manufacturer.ToUpper() != "DEL" && x.Manufacturer.ToUpper() != "LEN").ToList();
                            }
                        }
                    }
                    else if (dropdownFilter == "Tags")
                    {
                        // Tag names are matched as substrings ignoring case, so a choice of "Lab"
                        // keeps displays tagged "Lab" and also those tagged "lab2".
                        if (dropdownFilterValue != "All Displays")
                            dashboardFilter = dashboardFilter.Where(x => x.Tags.Any(y => y.TagName.ToUpper().Contains(dropdownFilterValue.ToUpper()))).ToList();
                    }
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - Filtered using Dropdown Filter");
                }
                // A display stays when the text occurs, ignoring case, in any one of serial
                // number, status, model, manufacturer, user name or a tag name. For example "del"
                // keeps every row whose manufacturer code is "DEL" even when nothing else matches.
                if (searchFilter != null && !string.IsNullOrEmpty(searchFilter))
                {
                    dashboardFilter = dashboardFilter.Where(x => x.SerialNumber.ToUpper().Contains(searchFilter.ToUpper())
                    || x.DisplayStatus.ToUpper().Contains(searchFilter.ToUpper())
                    || x.ModelNumber.ToUpper().Contains(searchFilter.ToUpper())
                    || x.Manufacturer.ToUpper().Contains(searchFilter.ToUpper())
                    || x.UserName.ToUpper().Contains(searchFilter.ToUpper())
                    || x.Tags.Any(y => y.TagName.ToUpper().Contains(searchFilter.ToUpper()))
                    ).ToList();
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - Filtered by search" + searchFilter);
                }
            }
            catch (Exception ex)
            {
                // After a failure the partial shows dashboardFilter as the last completed stage
                // left it.
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DisplayMonitorPartial - End");
            return PartialView(dashboardFilter.ToList());
        }

        /// <summary>
        /// This method is used to populate the list partial view
        /// </summary>
        /// <param name="searchFilter">search item</param>
        /// <returns></returns>
        public ActionResult ListPartial(string searchFilter)
        {
            // Renders the maintenance list of displays whose status is anything but On, each
            // marked as not onboarded. The list is built from the cached server monitors and
            // cached itself under "OnboardModel" until DeleteMonitors removes that entry. The
            // result is one MaintenanceModel wrapped in a list, or an empty list after an
            // exception.
            List<MaintenanceModel> maintenanceModels = new List<MaintenanceModel>();
            MaintenanceModel model = new MaintenanceModel();
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ListPartial - Start");
                List<OnBoardMonitorDto> onBoardMonitorDtoNot = null;
                // An absent or empty cached list is rebuilt, so an empty result is never kept
                // across requests.
                if (System.Web.HttpRuntime.Cache["OnboardModel"] == null || !(System.Web.HttpRuntime.Cache["OnboardModel"] as List<OnBoardMonitorDto>).Any())
                {
                    List<OnBoardMonitorDto> onBoardMonitorDtOs = new List<OnBoardMonitorDto>();
                    var serverModel = System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                    // Reads the cache only and never queries the server, so before any page has
                    // loaded "serverModel" this yields null and the list built below stays empty.
                    List<MonitorDto> findallNotConnected = serverModel?.FindAll(x => !(x.DisplayStatus == IXVEVO.Displays.Enum.DisplayStatus.On));
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ListPartial - Disconnected Monitors added to model");
                    if (findallNotConnected != null)
                        foreach (MonitorDto monitorDto in findallNotConnected)
                        {
                            // Each monitor here needs a Model; a null Model throws, the catch logs
                            // it, and the partial then receives an empty maintenanceModels list
                            // because the model is added only at the end.
                            OnBoardMonitorDto onBoardMonitorDto = new OnBoardMonitorDto
                            {
                                DisplayStatus = monitorDto.DisplayStatus,
                                Manufacture = monitorDto.Manufacture,
                                SerialNumber = monitorDto.SerialNumber,
                                ModelName = monitorDto.Model.ModelName,
                                IsOnBoarded = false
                            };
                            onBoardMonitorDtOs.Add(onBoardMonitorDto);
                        }

                    // Cached before the search filter, so later searches start from the full
                    // not-connected list.
                    System.Web.HttpRuntime.Cache["OnboardModel"] = onBoardMonitorDtOs;
                    onBoardMonitorDtoNot = onBoardMonitorDtOs;
                }
                else
                {
                    onBoardMonitorDtoNot = System.Web.HttpRuntime.Cache["OnboardModel"] as List<OnBoardMonitorDto>;
                }

                if (searchFilter != null && !string.IsNullOrEmpty(searchFilter))
                {
                    // Matches the search text ignoring case against serial, model name or
                    // manufacturer; Where builds a new list, so the cached one is not narrowed.
                    onBoardMonitorDtoNot = onBoardMonitorDtoNot?.Where(x => x.SerialNumber.ToUpper().Contains(searchFilter.ToUpper())
                                                                       || x.ModelName.ToUpper().Contains(searchFilter.ToUpper())
                                                                       || x.Manufacture.ToUpper().Contains(searchFilter.ToUpper())).ToList();
                }
                model.OnBoardDtos = onBoardMonitorDtoNot;
                maintenanceModels.Add(model);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ListPartial - End");
            return PartialView(maintenanceModels);
        }

        /// <summary>
        /// To populate the monitor control partial view
        /// </summary>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serial number</param>
        /// <returns></returns>
        public ActionResult MonitorControl(string monitorId, string serialNumber)
        {
            // Builds the control panel for one display: its features filled with current values
            // from the server, all profiles, all tags, its assigned tags and its schedule. The
            // three lists are created up front so the partial receives non-null lists even when a
            // step below throws and the catch returns the panel unfinished.
            DisplayModel displayModel;
            ControlModel controlModel = new ControlModel
            {
                DisplayModels = new List<DisplayModel>(),
                Profiles = new List<ProfileModel>(),
                Tags = new List<TagDto>()
            };
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::MonitorControl - Start");
                // Needed so webMonitorModels holds the rows the lookup below searches.
                SetSession();

                // First throws InvalidOperationException when no row has both this id and this
                // serial, and a non-numeric monitorId throws FormatException; either way the catch
                // returns the empty panel.
                displayModel = webMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::MonitorControl - filtered the model with serial number");

                List<FeatureValueDto> featureValueDtOs = handler.GetMonitorFeatureValue(Convert.ToInt64(monitorId), FeatureValueType.CURRENT);
                List<ProfileDto> profileDtOs = handler.GetAllProfiles();
                controlModel.Tags = handler.GetAllTags();
                List<Feature> features = displayModel.Feature;

                // Every current value is compared with every feature of the display, and each
                // feature whose FeatureEnum matches takes that value.
                foreach (var featureValue in featureValueDtOs)
                {
                    foreach (var feature in features)
                    {
                        if (featureValue.Feature.FeatureEnum == feature.FeatureEnum)
                        {
                            // Colour temperature is shown as a slider position from 0 to 8 rather
                            // than the raw command value, and its range depends on which
                            // sub-features the display supports.
                            if (featureValue.Feature.FeatureEnum == (int)ControlVariable.ColorTemperature)
                            {
                                // Position 0 is the native setting, so the slider starts at 1
                                // unless NativeValue is supported; position 8 is Custom, so it
                                // ends at 7 unless Custom is supported. A display with Custom but
                                // without NativeValue gets the range 1 to 8.
                                if (feature.SubFeature.Any(x => x.SubFeatureEnum == (int)ColorTemperatureCommands.NativeValue))
                                {
                                    feature.MinValue = 0;
                                }
                                else
                                {
                                    feature.MinValue = 1;
                                }

                                if (feature.SubFeature.Any(x => x.SubFeatureEnum == (int)ColorTemperatureCommands.Custom))
                                {
                                    feature.MaxValue = 8;
                                }
                                else
                                {
                                    feature.MaxValue = 7;
                                }
                                // Maps each command value to its position in the order native,
                                // warm, 4000K, 5000K, 6500K, 7500K, 8200K, 9300K, custom; a
                                // current value equal to the 6500K command becomes "4". Any
                                // unknown value is shown as position 0.
                                switch (featureValue.Value)
                                {
                                    case (int)ColorTemperatureCommands.NativeValue:
                                        feature.FeatureValue = "0";
                                        break;
                                    case (int)ColorTemperatureCommands.WarmLight:
                                        feature.FeatureValue = "1";
                                        break;
                                    case (int)ColorTemperatureCommands._4000K:
                                        feature.FeatureValue = "2";
                                        break;
                                    case (int)ColorTemperatureCommands._5000K:
                                        feature.FeatureValue = "3";
                                        break;
                                    case (int)ColorTemperatureCommands._6500K:
                                        feature.FeatureValue = "4";
                                        break;
                                    case (int)ColorTemperatureCommands._7500K:
                                        feature.FeatureValue = "5";
                                        break;
                                    case (int)ColorTemperatureCommands._8200K:
                                        feature.FeatureValue = "6";
                                        break;
                                    case (int)ColorTemperatureCommands._9300K:
                                        feature.FeatureValue = "7";
                                        break;
                                    case (int)ColorTemperatureCommands.Custom:
                                        feature.FeatureValue = "8";
                                        break;
                                    default:
                                        feature.FeatureValue = "0";
                                        break;
                                }
                            }
                            else
                            {
                                // All other features show the value as the server reported it.
                                feature.FeatureValue = Convert.ToString(featureValue.Value);
                            }
                        }
                    }
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::MonitorControl - features added to model");
                // Profiles are reduced to one per ProfileUniqueName, keeping the first.
                List<ProfileModel> profiles = CastProfile(profileDtOs);
                displayModel.Feature = features;
                // Tags assigned to this serial replace the tags the cached row carried.
                displayModel.Tags = handler.GetAssignedTags(serialNumber);
                controlModel.DisplayModels.Add(displayModel);
                controlModel.Profiles = profiles;
                var scheduledays = handler.GetSchedule(Convert.ToInt64(monitorId));
                // Only the first schedule entry is examined: if it ends today, it is shown as a
                // one-time schedule.
                if (scheduledays != null && scheduledays.Count > 0)
                {
                    if (Convert.ToDateTime(scheduledays.First().EndDate).Date == DateTime.Now.Date)
                    {
                        scheduledays.First().OccursType = OccursType.Once;
                    }
                }
                //remove the record when the date intended is already passed
                if (scheduledays != null && scheduledays.Count > 0 && !scheduledays.First().IsEndDateNone)
                {
                    // If the first entry ended before today the whole list is cleared; only dates
                    // are compared, so an end date of today is kept, and when the first entry is
                    // marked as having no end date nothing is cleared.
                    if (Convert.ToDateTime(scheduledays.First().EndDate).Date < DateTime.Now.Date)
                    {
                        scheduledays.Clear();
                    }
                }
                controlModel.SchedulerDtos = scheduledays;
                // Keeps the assembled panel, schedule included, in the session for later requests
                // of this user.
                Session["schedulemodel"] = controlModel;
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::MonitorControl - profileDTO added to model");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::MonitorControl - End");
            return PartialView(controlModel);
        }

        /// <summary>
        /// To get the feature value for a monitor
        /// </summary>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="featureEnum">selected feature enum</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult GetFeatureValue(string monitorId, string serialNumber, int featureEnum)
        {
            // Asks the server directly for the current value of one feature, without SetSession or
            // the cached rows. Nothing here catches exceptions, so a non-numeric monitorId
            // propagates as FormatException to the MVC pipeline.
            List<FeatureValueDto> featureValueDtOs = handler.GetFeatureValueByEnum(Convert.ToInt64(monitorId), FeatureValueType.CURRENT, featureEnum);
            // No current value, or a null first entry, is answered with result false.
            var featureValueDto = featureValueDtOs.FirstOrDefault();
            if (featureValueDto == null)
            {
                return Json(new { result = false, value = "" });
            }
            // The raw stored value is returned, not the colour temperature position MonitorControl
            // derives.
            return Json(new { result = true, value = featureValueDto.Value });
        }

        /// <summary>
        /// To get the firmware update status
        /// </summary>
        /// <param name="serialNumber">selcted serialnumber</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult Getfirmwarestatus(string serialNumber)
        {

            // Uses only the first transfer status entry the server returns. Both an empty list and
            // a null first entry are reported as "Executing" with result true.
            List<TransferStatusDto> transferStatusDtOs = handler.GetFirmwareStatus(serialNumber);
            if (transferStatusDtOs.Count > 0)
            {
                var transferStatusDto = transferStatusDtOs.First();
                if (transferStatusDto == null)
                {
                    return Json(new { result = true, status = "Executing", statusmessage = "" });
                }

                return Json(new { result = true, status = transferStatusDto.AckStatus, statusmessage = transferStatusDto.StatusMessage });
            }
            return Json(new { result = true, status = "Executing", statusmessage = "" });

        }

        /// <summary>
        /// To load the batchcontrol
        /// </summary>
        /// <param name="monitorIDs">list of monitorids selcted</param>
        /// <param name="filter"></param>
        /// <param name="serialNumbers">list of serialnumbers</param>
        /// <returns></returns>
        public ActionResult BatchControl(List<string> monitorIDs, string filter, List<string> serialNumbers)
        {
            // Builds the control panel for several displays at once: the chosen monitors are saved
            // in Session["modellist"] for the multi-display commands that follow, and their
            // features are merged into one feature list on a single DisplayModel.
            ControlModel controlModel = new ControlModel
            {
                Profiles = new List<ProfileModel>(),
                Tags = new List<TagDto>(),
                DisplayModels = new List<DisplayModel>()
            };
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - Start");
                // Loads serverMonitorModels, which the selection below searches.
                SetSession();
                DisplayModel displayModel = new DisplayModel();

                // Id and serial are matched separately, not as pairs: with ids [1, 2] and serials
                // [A, B], a monitor with id 1 and serial B also passes. A null id or serial list
                // throws, and the catch returns the empty panel with Session["modellist"] left as
                // an earlier call set it.
                List<MonitorDto> modelList = serverMonitorModels.Where(x => monitorIDs.Any(z => x.MonitorId == Convert.ToInt64(z))).ToList();
                modelList = modelList.Where(x => serialNumbers.Any(z => x.SerialNumber == z)).ToList();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - Selected Monitors added to model");
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - Requesting profile");
                List<ProfileDto> profileDtOs = handler.GetAllProfiles();
                controlModel.Tags = handler.GetAllTags();
                // Saved before the features are merged, so a later failure still leaves this
                // selection for commands such as SetScreenAdjust with more than one monitor.
                Session["modellist"] = modelList;
                List<Feature> features = new List<Feature>();
                // All selected serials are sent in one call as a comma-separated string.
                List<TagDto> tagDtOs = handler.GetAssignedTags(string.Join(",", serialNumbers));
                List<SubFeatureDto> subFeatures = new List<SubFeatureDto>();
                List<MonitorFeatureDto> monitorFeatures = new List<MonitorFeatureDto>();
                // Forms the union of sub-features and features over all chosen monitors, keyed by
                // enum value; the first monitor to supply a given enum wins and later duplicates
                // are skipped. All on an empty list is true, so the first item always goes in.
                foreach (var monitorDto in modelList)
                {
                    foreach (SubFeatureDto subfeatureitem in monitorDto.SubFeatures)
                    {
                        if (subFeatures.All(x => x.SubFeatureEnum != subfeatureitem.SubFeatureEnum))
                        {
                            subFeatures.Add(subfeatureitem);
                        }
                    }
                    foreach (MonitorFeatureDto monitorFeature in monitorDto.MonitorFeatures)
                    {
                        if (monitorFeatures.All(x => x.Feature.FeatureEnum != monitorFeature.Feature.FeatureEnum))
                        {
                            monitorFeatures.Add(monitorFeature);
                        }
                    }
                }
                // Sub-features are attached by their parent's FeatureEnum, not by MonitorFeatureId
                // as CastModel does, because the merged entries may come from different monitors.
                // A feature is marked IsSubFeature only when at least one sub-feature joins it.
                foreach (MonitorFeatureDto monitorFeature in monitorFeatures)
                {
                    Feature feature = new Feature();
                    feature.FeatureEnum = monitorFeature.Feature.FeatureEnum;
                    feature.IsSubFeature = false;
                    feature.FeatureType = monitorFeature.Feature.FeatureType;
                    foreach (SubFeatureDto subFeatureDto in subFeatures)
                    {
                        if (subFeatureDto.MonitorFeature.Feature.FeatureEnum == monitorFeature.Feature.FeatureEnum)
                        {
                            SubFeature subFeature = new SubFeature();
                            subFeature.SubFeatureEnum = subFeatureDto.SubFeatureEnum;
                            subFeature.SubFeatureName = subFeatureDto.SubFeatureName;
                            feature.SubFeature.Add(subFeature);
                            feature.IsSubFeature = true;
                        }
                    }
                    features.Add(feature);
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - features added to model");
                // Tells the partial which tab the batch request came from.
                ViewBag.currentTab = filter;
                List<ProfileModel> profiles = CastProfile(profileDtOs);
                displayModel.Feature = new List<Feature>();
                displayModel.Feature = features;
                // Tags assigned to any of the chosen serials, as returned by the single server
                // call above.
                displayModel.Tags = tagDtOs;
                controlModel.DisplayModels.Add(displayModel);
                controlModel.Profiles = profiles;
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - Profiles added to model");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::BatchControl - End");
            return PartialView(controlModel);
        }

        /// <summary>
        /// Conversion of ProfileDto to Profile model
        /// </summary>
        /// <param name="profileDtOs">list of ProfileDto</param>
        /// <returns></returns>
        public List<ProfileModel> CastProfile(List<ProfileDto> profileDtOs)
        {
            // Keeps the first profile for each ProfileUniqueName and drops later ones with the
            // same name, checking the whole result list for each profile. A null input throws
            // inside the loop, is logged, and an empty list is returned.
            List<ProfileModel> profileModels = new List<ProfileModel>();
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastProfile - Start");
                foreach (var profile in profileDtOs)
                {
                    if (profileModels.Any(x => x.ProfileUniqueName == profile.ProfileUniqueName) == false)
                    {
                        profileModels.Add(new ProfileModel { ProfileName = profile.ProfileName, ProfileId = profile.ProfileId, ProfileUniqueName = profile.ProfileUniqueName });
                    }
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastProfile - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            return profileModels;
        }

        /// <summary>
        /// Apply filter to web model
        /// </summary>
        /// <param name="webModels">web model</param>
        /// <param name="filter">selected filter</param>
        /// <param name="filterName">filter name</param>
        /// <param name="operatorFilter">value,operator</param>
        /// <returns></returns>
        public List<DisplayModel> DashboardFilter(List<DisplayModel> webModels, string filter, string filterName, string operatorFilter, int initialValue, int finalValue)
        {
            // Echoes the filter into ViewBag, the bounds as integers, whatever the outcome below.
            ViewBag.filter = filter;
            ViewBag.name = filterName;
            ViewBag.operatorFilter = operatorFilter;
            ViewBag.initialValue = initialValue;
            ViewBag.finalValue = finalValue;
            List<DisplayModel> dashboardFilter = new List<DisplayModel>();
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DashboardFilter - Start");
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DashboardFilter - Filter:" + filterName);
                // The operator "=" selects an exact match on manufacturer, status or policy
                // compliance; any other operator selects a numeric range chosen by filterName. A
                // filterName that matches no case leaves the result empty, as does any exception,
                // since dashboardFilter is assigned only on success.
                if (operatorFilter == "=")
                {
                    if (filterName.ToUpper() == "Manufacturer".ToUpper())
                    {
                        if (filter.ToUpper() == "IXVEVO")
                        {
                            // Same brand-to-code mapping as the Manufacturer dropdown in
                            // DisplayMonitorPartial; any brand text other than the three named
                            // ones selects rows outside all five codes.
                            dashboardFilter = webModels.Where(x => x.Manufacturer.ToUpper() == "IXVEVO" || x.Manufacturer.ToUpper() == "HPN" || x.Manufacturer.ToUpper() == "HWP").ToList();
                        }
                        else if (filter.ToUpper() == "DELL")
                        {
                            dashboardFilter = webModels.Where(x => x.Manufacturer.ToUpper() == "DEL").ToList();
                        }
                        else if (filter.ToUpper() == "LENOVO")
                        {
                            dashboardFilter = webModels.Where(x => x.Manufacturer.ToUpper() == "LEN").ToList();
                        }
                        else
                        {
                            dashboardFilter = webModels.Where(x => x.Manufacturer.ToUpper() != "IXVEVO" && x.Manufacturer.ToUpper() != "HPN" && x.Manufacturer.ToUpper() != "HWP" && x.Manufacturer.ToUpper() != "DEL" && x.Manufacturer.ToUpper() != "LEN").ToList();
                        }
                    }
                    else
                    {
                        // For any other filterName the value may match either the display status
                        // or, when set, the policy compliance text, ignoring case; "on" keeps rows
                        // with status "ON".
                        dashboardFilter = webModels.Where(x => (x.DisplayStatus.ToUpper() == filter.ToUpper() || ((!string.IsNullOrEmpty(x.PolicyCompliant)) && x.PolicyCompliant.ToUpper() == filter.ToUpper()))).ToList();
                    }
                }
                else
                {
                    switch (filterName)
                    {
                        case "Power Consumption":
                            // The range is [initialValue, finalValue), or [initialValue,
                            // unbounded) when finalValue is 0. With 20 and 50, a display at 20 is
                            // kept and one at 50 is not.
                            if (finalValue == 0)
                            {
                                dashboardFilter = webModels.Where(x => (x.PowerConsumption >= initialValue)).ToList();
                            }
                            else
                            {
                                dashboardFilter = webModels.Where(x => (x.PowerConsumption >= initialValue && x.PowerConsumption < finalValue)).ToList();
                            }
                            break;
                        case "Backlight Age":
                            // Same half-open range as power consumption, applied to backlight age
                            // in the whole hours CastModel converted.
                            if (finalValue == 0)
                            {
                                dashboardFilter = webModels.Where(x => (x.BackLightAge >= initialValue)).ToList();
                            }
                            else
                            {
                                dashboardFilter = webModels.Where(x => (x.BackLightAge >= initialValue && x.BackLightAge < finalValue)).ToList();
                            }
                            break;
                        case "Power On Time":
                            // Range is (initialValue, finalValue]. As in the other numeric filters,
                            // a finalValue of 0 leaves the upper end open.
                            dashboardFilter = webModels.Where(x => ((x.PowerOnTime > initialValue) && (finalValue == 0 || !(x.PowerOnTime > finalValue)))).ToList();
                            break;
                        case "Year of Manufacture":
                            // Here initialValue is the upper bound and finalValue the lower:
                            // finalValue 0 keeps years up to initialValue, otherwise the range is
                            // (finalValue, initialValue]. With 2020 and 2015 the years 2016 to
                            // 2020 pass; if initialValue is below finalValue, none do.
                            if (finalValue == 0)
                            {
                                dashboardFilter = webModels.Where(x => x.YearOfManufacture <= initialValue).ToList();
                            }
                            else
                            {
                                dashboardFilter = webModels.Where(x => (x.YearOfManufacture <= initialValue && x.YearOfManufacture > finalValue)).ToList();
                            }
                            break;
                    }
                }

                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DashboardFilter - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            return dashboardFilter;
        }

        //To cast server monitor Dto to Display monitor model

        /// <summary>
        /// Conversion of ServerModel to DisplayModel
        /// </summary>
        /// <param name="serverModels">list of server Monitor models to be converted</param>
        /// <returns></returns>
        private List<DisplayModel> CastModel(List<MonitorDto> serverModels)
        {
            // Converts each server monitor into a display row and gathers the distinct AD groups
            // of all users. Besides the returned list it sets userDtOs, the "ADModel" cache entry
            // and ViewBag.admodellist. An exception stops the loop and returns the rows finished
            // so far: if the third monitor fails, two rows come back and no row carries the AD
            // group list.
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastModel - Start");
            List<DisplayModel> webModels = new List<DisplayModel>();
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastModel - Requesting ADGroup");
                // Queries the server for users and groups on every conversion, so DisplayStatus,
                // SetSession and DeleteMonitors each trigger this call.
                userDtOs = handler.GetADGroup();
                System.Web.HttpRuntime.Cache["ADModel"] = userDtOs;
                foreach (MonitorDto serverModel in serverModels)
                {
                    DisplayModel displayModel = new DisplayModel();
                    // Only On becomes "ON"; STANDBY, SUSPEND and every other value become "Not
                    // Connected". These two strings are what the status filters, dropdown and
                    // search compare against.
                    if (serverModel.DisplayStatus == IXVEVO.Displays.Enum.DisplayStatus.On)
                    {
                        displayModel.DisplayStatus = "ON";
                    }
                    else if (serverModel.DisplayStatus == IXVEVO.Displays.Enum.DisplayStatus.STANDBY)
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }
                    else if (serverModel.DisplayStatus == IXVEVO.Displays.Enum.DisplayStatus.SUSPEND)
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }
                    else
                    {
                        displayModel.DisplayStatus = "Not Connected";
                    }

                    displayModel.Manufacturer = serverModel.Manufacture;
                    // HostPc and Model must be non-null for every monitor, or the conversion stops
                    // at this row.
                    displayModel.HostName = serverModel.HostPc.MachineName;
                    // Power consumption is set to 0 and purchase date to "Unknown" for every row
                    // built here.
                    displayModel.PowerConsumption = 0;
                    // Convert.ToInt32 gives 0 for a null value, so a monitor without year or
                    // backlight hours gets 0, while text that is not a number throws and stops the
                    // conversion.
                    displayModel.YearOfManufacture = Convert.ToInt32(serverModel.YoM);
                    displayModel.BackLightAge = Convert.ToInt32(serverModel.BackLightHours);
                    displayModel.SerialNumber = serverModel.SerialNumber;
                    displayModel.MonitorId = serverModel.MonitorId;
                    // Empty part numbers and absent or unnamed locations are shown as "Unknown".
                    displayModel.PartNumber = string.IsNullOrEmpty(serverModel.PartNumber) ? "Unknown" : serverModel.PartNumber;
                    displayModel.PhysicalLocation = serverModel.Location == null || string.IsNullOrEmpty(serverModel.Location.LocationName) ? "Unknown" : serverModel.Location.LocationName;
                    displayModel.HostIp = serverModel.HostPc.HostIp;
                    displayModel.ModelNumber = serverModel.Model.ModelName;
                    displayModel.PurchaseDate = "Unknown";
                    displayModel.UserName = serverModel.LastActiveUserName;
                    displayModel.Tags = serverModel.TagDtOs;
                    displayModel.isLegacy = serverModel.IsLegacy;

                    // Each monitor feature becomes a Feature with an empty value for
                    // MonitorControl to fill; a sub-feature joins it when it points at the same
                    // MonitorFeatureId, and IsSubFeature turns true once one does.
                    foreach (var monitorFeature in serverModel.MonitorFeatures)
                    {
                        Feature feature = new Feature();
                        feature.FeatureEnum = monitorFeature.Feature.FeatureEnum;
                        feature.FeatureName = monitorFeature.Feature.FeatureName;
                        feature.FeatureValue = "";
                        feature.IsSubFeature = false;
                        feature.FeatureType = monitorFeature.Feature.FeatureType;
                        foreach (SubFeatureDto subFeatureDto in serverModel.SubFeatures)
                        {
                            if (subFeatureDto.MonitorFeature.MonitorFeatureId == monitorFeature.MonitorFeatureId)
                            {
                                SubFeature subFeature = new SubFeature();
                                subFeature.SubFeatureEnum = subFeatureDto.SubFeatureEnum;
                                subFeature.SubFeatureValue = "";
                                subFeature.SubFeatureName = subFeatureDto.SubFeatureName;
                                feature.SubFeature.Add(subFeature);
                                feature.IsSubFeature = true;
                            }
                        }
                        displayModel.Feature.Add(feature);
                    }
                    webModels.Add(displayModel);
                }
                // Distinct groups by AdGroupId across all users, keeping the first friendly name
                // seen for each id.
                List<ADModel> adModels = new List<ADModel>();
                foreach (UserDto userDto in userDtOs)
                {
                    foreach (AdGroupDto adGroup in userDto.AdGroups)
                    {
                        ADModel adModel = new ADModel();
                        if (!adModels.Any(x => x.AdId == adGroup.AdGroupId))
                        {
                            adModel.AdId = adGroup.AdGroupId;
                            adModel.AdName = adGroup.GroupFriendlyName;
                            adModels.Add(adModel);
                        }
                    }
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastModel - Cast server model to web model");
                if (webModels.Count > 0)
                {
                    // The group list rides on the first row only, for the view; with no monitors
                    // no row carries it, but ViewBag.admodellist still does.
                    webModels[0].UserDto = adModels;
                }
                ViewBag.admodellist = adModels;
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::CastModel - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            return webModels;
        }

        /// <summary>
        /// To change screenkadjust values of selected monitors
        /// </summary>
        /// <param name="featureValues">List of adjusted values</param>
        /// <param name="monitorId">selected monitorid</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="monitorCount">no of monitors selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SetScreenAdjust(List<AdjustValues> featureValues, string monitorId, string serialNumber, int monitorCount)
        {
            // Sends screen adjustment commands. With monitorCount 1 the monitor is looked up by id
            // and serial in the cached list; any other count uses the selection BatchControl
            // saved, which the as cast turns into null when no batch panel was opened in this
            // session. Every exception, a failed lookup included, answers result false.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SetScreenAdjust - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (monitorCount == 1)
                {
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                List<Command> commands = new List<Command>();
                foreach (var featureValue in featureValues)
                {
                    // Entries whose Value is the text "false" produce no command. Id and Value
                    // must fit UInt16, 0 to 65535: "70000" throws OverflowException and nothing is
                    // sent. FeatureType is parsed by name ignoring case; an unknown name throws
                    // ArgumentException.
                    if (featureValue.Value != "false")
                    {
                        commands.Add(new Command
                        {
                            CommandId = Convert.ToUInt16(featureValue.Id),
                            Value = Convert.ToUInt16(featureValue.Value),
                            CommandStatus = CommandStatus.PENDING,
                            FeatureType = (FeatureType)Enum.Parse(typeof(FeatureType), featureValue.FeatureType, true)
                        });
                    }
                }
                ServerHandler serverHandler = new ServerHandler();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SetScreenAdjust - Command sending to server");
                // result true means only that SendCommands returned without throwing.
                serverHandler.SendCommands(monitors, commands);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SetScreenAdjust - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });

            }
        }

        /// <summary>
        /// To change the theftpin of selected monitors
        /// </summary>
        /// <param name="pinLow">new pin low value</param>
        /// <param name="pinHigh">new pin highvalue</param>
        /// <param name="newpinLow">old pin low value</param>
        /// <param name="newpinHigh">old pin highvalue </param>
        /// <param name="minute">warning minute</param>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="monitorCount">no of monitor selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ChangeTheft(int pinLow, int pinHigh, int newpinLow, int newpinHigh, int minute, string monitorId, string serialNumber, int monitorCount)
        {
            // Same monitor selection as SetScreenAdjust; the two pin pairs and the warning minute
            // are passed to ChangeTheftPin in the order received.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (monitorCount == 1)
                {
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                ServerHandler serverHandler = new ServerHandler();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Command sending to server");
                serverHandler.ChangeTheftPin(monitors, pinLow, pinHigh, newpinLow, newpinHigh, minute);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });

            }
        }

        /// <summary>
        /// To disable the theft functionality
        /// </summary>
        /// <param name="pinLow">theft pin low</param>
        /// <param name="pinHigh">theft pin high</param>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="monitorCount">no of monitors selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DisableTheft(int pinLow, int pinHigh, string monitorId, string serialNumber, int monitorCount)
        {
            // Same monitor selection as SetScreenAdjust, then DisableTheftPin with the given pin
            // pair; result true once that call returns without throwing.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (monitorCount == 1)
                {
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                ServerHandler serverHandler = new ServerHandler();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Command sending to server");
                serverHandler.DisableTheftPin(monitors, pinLow, pinHigh);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });

            }
        }

        /// <summary>
        /// To enable the theft functionality
        /// </summary>
        /// <param name="pinLow">theft pin low</param>
        /// <param name="pinHigh">theft pin high</param>
        /// <param name="minute">warning minutes</param>
        /// <param name="monitorId">selected monitorid</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="monitorCount">no of monitors selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult EnableTheft(int pinLow, int pinHigh, int minute, string monitorId, string serialNumber, int monitorCount)
        {
            // Same monitor selection as SetScreenAdjust, then EnableTheftPin with the pin pair and
            // warning minute.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (monitorCount == 1)
                {
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                ServerHandler serverHandler = new ServerHandler();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - Command sending to server");
                serverHandler.EnableTheftPin(monitors, pinLow, pinHigh, minute);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ChangeTheft - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// To send vcp commands
        /// </summary>
        /// <param name="vcpId">vcp code id</param>
        /// <param name="vcpValue">vcp value</param>
        /// <param name="monitorId">selcted monitor id</param>
        /// <param name="serialNumber">selected serialnumber</param>
        /// <param name="monitorCount">no of monitors selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SendVCPCommands(string vcpId, string vcpValue, string monitorId, string serialNumber, int monitorCount)
        {
            // Sends one VCP command to the selected monitors, chosen as in SetScreenAdjust.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendVCPCommands - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (monitorCount == 1)
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendVCPCommands - single monitor");
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendVCPCommands - Multiple monitor");
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                List<VcpCommand> commands = new List<VcpCommand>();
                // vcpId is parsed as hexadecimal and must fit a byte: "10" gives 16 and "1FF"
                // throws OverflowException, answered with result false. A vcpValue of "false"
                // leaves the command list empty, and the empty list is still passed to the server.
                if (vcpValue != "false")
                {
                    commands.Add(new VcpCommand
                    {
                        VcpCode = Convert.ToByte(vcpId, 16),
                        Value = Convert.ToUInt16(vcpValue),
                        CommandStatus = CommandStatus.PENDING
                    });
                }
                ServerHandler serverHandler = new ServerHandler();
                serverHandler.SendVCPCommands(monitors, commands);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendVCPCommands - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// To apply profile to selected monitors
        /// </summary>
        /// <param name="profileId">profile id</param>
        /// <param name="profileUniqueName">profile unique name</param>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serial number</param>
        /// <param name="count">no of monitors selcted</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ApplyProfile(string profileId, string profileUniqueName, string monitorId, string serialNumber, int count)
        {
            // Applies one profile, identified only by id and unique name, to the selected
            // monitors; the answer carries the boolean ApplyProfile returns rather than a fixed
            // true.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ApplyProfile - Start");
                List<ProfileDto> profileDtOs = new List<ProfileDto>
                {
                    new ProfileDto { ProfileId = Convert.ToInt64(profileId), ProfileUniqueName = profileUniqueName }
                };
                handler = new ServerHandler();
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                // Compares with Constants.SingleMonitor instead of a literal; any other count uses
                // the BatchControl selection from the session.
                if (count == Constants.SingleMonitor)
                {
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ApplyProfile - Sending commands to server");
                bool result = handler.ApplyProfile(monitors, profileDtOs);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ApplyProfile - End");
                return Json(new { result });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// To set session
        /// </summary>
        public void SetSession()
        {
            // Loads the three shared lists into this request's fields. On a miss, an absent or
            // empty "serverModel" entry, it queries the server, converts, fetches AD groups and
            // writes all three cache entries; on a hit it reads all three from the cache. Errors
            // are only logged, leaving the fields as they were, which on a new controller means
            // empty lists.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SetSession - Start");
                // Same miss test as in DisplayStatus: a cached empty list counts as a miss and is
                // fetched again.
                if (System.Web.HttpRuntime.Cache["serverModel"] == null || !((System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>)?.Any() ?? false))
                {
                    serverMonitorModels = ServerHandler.GetAllMonitors();
                    webMonitorModels = CastModel(serverMonitorModels);
                    // CastModel has already fetched and cached the AD groups; this call fetches
                    // them once more and overwrites both.
                    userDtOs = handler.GetADGroup();
                    System.Web.HttpRuntime.Cache["ADModel"] = userDtOs;
                    System.Web.HttpRuntime.Cache["webModel"] = webMonitorModels;
                    System.Web.HttpRuntime.Cache["serverModel"] = serverMonitorModels;
                }
                else
                {
                    // Each entry is read with as, which gives null for an absent entry or one of
                    // another type.
                    userDtOs = System.Web.HttpRuntime.Cache["ADModel"] as List<UserDto>;
                    webMonitorModels = System.Web.HttpRuntime.Cache["webModel"] as List<DisplayModel>;
                    serverMonitorModels = System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>;
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SetSession - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
        }

        /// <summary>
        /// To export the display list in csv format
        /// </summary>
        /// <param name="monitorIdList">list of monitor ids</param>
        /// <param name="serialList">list of serialnumbers</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult ExportToExcel(List<string> monitorIdList, List<string> serialList)
        {
            // Builds a CSV of the chosen displays, limited to the columns named in the user's
            // ExportChartFields, and keeps it in Session["fileToSave"] for DownloadFile. Result
            // false with select true means the user has no export fields chosen; result false
            // alone means an exception.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - Start");
                SetSession();
                ServerHandler serverHandler = new ServerHandler();
                // Id and serial are matched separately, as in BatchControl, against the cached
                // rows SetSession loaded.
                List<DisplayModel> displayModels = webMonitorModels.Where(x => monitorIdList.Any(z => x.MonitorId == Convert.ToInt64(z))).ToList();
                displayModels = displayModels.Where(x => serialList.Any(z => x.SerialNumber == z)).ToList();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - Filtered selected monitors");
                DataTable dataTable = new DataTable();
                // One column per public instance property of DisplayModel, named after the
                // property; reflection does not promise a fixed property order, so column order
                // follows whatever GetProperties returns.
                var properties = typeof(DisplayModel).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (var property in properties)
                {
                    dataTable.Columns.Add(property.Name);
                }
                foreach (DisplayModel displayModel in displayModels)
                {
                    var row = new object[properties.Length];
                    // Property values go in as objects; a null becomes DBNull in the table, which
                    // later prints as an empty field.
                    for (int i = 0; i < properties.Length; i++)
                        row[i] = properties[i].GetValue(displayModel, null);

                    dataTable.Rows.Add(row);
                }

                // Without a user in the session the column filtering is skipped and every property
                // column is exported.
                LoginStatusDto loginStatusDto = Session["user"] as LoginStatusDto;
                if (loginStatusDto == null)
                {
                    RedirectToAction("Login", "Login");
                }
                userDtOs = serverHandler.GetAllUsers();
                if (loginStatusDto != null)
                {
                    // Replaces the session user with the server's current copy so the latest
                    // ExportChartFields are used. A user name absent from the server list makes
                    // Find return null, the next line throws, and the answer is result false.
                    loginStatusDto.User = userDtOs.Find(x => x.UserName == loginStatusDto.User.UserName);
                    if (loginStatusDto.User.ExportChartFields == null || loginStatusDto.User.ExportChartFields.Trim() == "")
                    {
                        return Json(new { result = false, select = true });
                    }
                    // Names are split on commas and not trimmed, so each must match a column name
                    // exactly apart from case: "Manufacturer, SerialNumber" would not keep the
                    // SerialNumber column.
                    List<string> fields = loginStatusDto.User.ExportChartFields.Trim().Split(',').ToList();
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        if (!fields.Any(x => x.ToLower().Equals(dataTable.Columns[i].ToString().ToLower())))
                        {
                            // Removing while indexing forward skips the next column; the pass
                            // below removes those.
                            dataTable.Columns.Remove(dataTable.Columns[i]);
                        }
                    }
                    // The second pass also compares names case-insensitively and removes everything
                    // not listed, collecting first so the collection is not changed while it is being
                    // enumerated.
                    List<DataColumn> columns = new List<DataColumn>();
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        if (!fields.Any(x => x.Equals(column.ToString(), StringComparison.OrdinalIgnoreCase)))
                        {
                            columns.Add(column);
                        }
                    }

                    foreach (DataColumn col in columns)
                    {
                        dataTable.Columns.Remove(col);
                    }
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - generate csv file");
                StringBuilder stringBuilder = new StringBuilder();

                // Header row from the remaining column names, then one line per row with values
                // joined by commas exactly as ToString renders them.
                IEnumerable<string> columnNames = dataTable.Columns.Cast<DataColumn>().
                                                  Select(column => column.ColumnName);
                stringBuilder.AppendLine(string.Join(",", columnNames));

                foreach (DataRow dataRow in dataTable.Rows)
                {
                    IEnumerable<string> fields = dataRow.ItemArray.Select(field => field.ToString());
                    stringBuilder.AppendLine(string.Join(",", fields));
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - Generated file added to session");
                // Kept in the session so a following DownloadFile request can send it; each export
                // replaces the previous one.
                Session["fileToSave"] = stringBuilder.ToString();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - End");
                return Json(new { result = true });
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }
        }

        public void DownloadFile()
        {
            try
            {
                // Streams the CSV prepared by ExportToExcel as a file attachment. With no prepared
                // file the headers still go out and the body is empty.
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - Start");
                var file = Session["fileToSave"] as string;
                Response.Clear();
                Response.AddHeader("Content-Disposition", "attachment; filename=hinch_report.csv");
                Response.ContentType = "application/octet-stream";
                if (file != null) Response.Write(file);
                // CompleteRequest ends the request once this action returns.
                HttpContext.ApplicationInstance.CompleteRequest();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - Sending file to client");
                // Removed after sending, so a second download in the same session gets an empty
                // body until ExportToExcel runs again.
                Session.Remove("fileToSave");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::ExportToExcel - End");
        }

        /// <summary>
        /// To send message to one or more monitors
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serial number</param>
        /// <param name="count">no of monitors selected</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult SendMessage(string message, string monitorId, string serialNumber, int count)
        {
            // Sends a text message to the selected monitors, chosen as in ApplyProfile by
            // comparing count with Constants.SingleMonitor. The answer is result true whenever no
            // exception occurred.
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendMessage - Start");
                SetSession();
                List<MonitorDto> monitors = new List<MonitorDto>();
                if (count == Constants.SingleMonitor)
                {
                    MonitorDto model = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(model);
                }
                else
                {
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }
                ServerHandler serverHandler = new ServerHandler();
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendMessage - Sending message to server");
                serverHandler.SendMessage(monitors, message);
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::SendMessage - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }
            return Json(new { result = true });
        }

        /// <summary>
        /// To delete selected monitors
        /// </summary>
        /// <param name="onBoardedSerialNumbers">onboarded monitors</param>
        /// <param name="disconnectedSerialNumbers">disconnected monitors</param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult DeleteMonitors(List<string> onBoardedSerialNumbers, List<string> disconnectedSerialNumbers)
        {
            // Deletes monitors on the server in up to two calls, one for onboarded and one for
            // disconnected serials; each list is skipped when null or empty.
            bool result = false;
            List<string> deletedSerialNumbers = new List<string>();
            try
            {
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DeleteMonitors - Start");
                ServerHandler serverHandler = new ServerHandler();
                if (onBoardedSerialNumbers != null && onBoardedSerialNumbers.Count > 0)
                {
                    // Serials are sent as one comma-separated string: ["A", "B"] becomes "A,B".
                    // The Count check matters, as Aggregate throws on an empty list.
                    string serialNumbersOnboarded = onBoardedSerialNumbers.Aggregate((x, y) => x + "," + y);
                    // Confirmed onboarded serials are recorded here; this call's outcome reaches
                    // result only through that record.
                    if (serverHandler.DeleteOnBoardMonitors(serialNumbersOnboarded))
                        deletedSerialNumbers.AddRange(onBoardedSerialNumbers);
                }
                if (disconnectedSerialNumbers != null && disconnectedSerialNumbers.Count > 0)
                {
                    string serialNumbersDisconnected = disconnectedSerialNumbers.Aggregate((x, y) => x + "," + y);
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DeleteMonitors - Sending command to server");
                    result = serverHandler.DeleteNotConnectedMonitors(serialNumbersDisconnected);
                    if (result)
                        deletedSerialNumbers.AddRange(disconnectedSerialNumbers);
                }
                // result is true when the server confirmed each deletion that was asked for. The
                // serials of each confirmed deletion leave the cached lists, which are replaced, not
                // changed, under the lock of the server's monitor updates, so that readers of the old
                // lists are not disturbed; the not-connected list is built anew on its next request.
                result = deletedSerialNumbers.Any() && deletedSerialNumbers.Count == (onBoardedSerialNumbers?.Count ?? 0) + (disconnectedSerialNumbers?.Count ?? 0);
                if (deletedSerialNumbers.Any())
                {
                    lock (DashboardController.updateLock)
                    {
                        // With cached serials A, B and C and A deleted, a new list holding B and C
                        // is built.
                        var serverModel = (System.Web.HttpRuntime.Cache["serverModel"] as List<MonitorDto>)?.Where(x => !deletedSerialNumbers.Contains(x.SerialNumber)).ToList();
                        // No cached list (after a refresh, say) needs no replacing: the next
                        // request builds it anew.
                        if (serverModel != null)
                        {
                            System.Web.HttpRuntime.Cache["serverModel"] = serverModel;
                            // The new display rows are converted from the reduced list; CastModel
                            // also queries AD groups from the server and rewrites "ADModel" while
                            // the lock is held.
                            System.Web.HttpRuntime.Cache["webModel"] = CastModel(serverModel);
                        }
                        System.Web.HttpRuntime.Cache.Remove("OnboardModel");
                    }
                }
                Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::DeleteMonitors - End");
            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
            }
            // result stays false when an exception occurs before it is computed, even if some
            // deletions were already confirmed.
            return Json(new { result });
        }

        /// <summary>
        /// To send the firmware update url to the selected monitors
        /// </summary>
        /// <param name="monitorId">selected monitor id</param>
        /// <param name="serialNumber">selected serial number</param>
        /// <param name="firmwareUrl">firmware url</param>
        /// <param name="monitorCount">no of monitors selected</param>
        /// <param name="firmwareVal"></param>
        /// <returns></returns>
        [ValidateHeaderAntiForgeryToken]
        public JsonResult FirmwareUpdate(string monitorId, string serialNumber, string firmwareUrl, int monitorCount, string firmwareVal)
        {
            // SetSession runs outside the try but catches and logs its own errors.
            SetSession();
            List<MonitorDto> monitors = new List<MonitorDto>();
            ServerHandler serverHandler = new ServerHandler();
            try
            {
                // Monitor selection as in SetScreenAdjust: monitorCount 1 means a lookup by id and
                // serial, anything else the BatchControl selection.
                if (monitorCount == 1)
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::FirmwareUpdate - single monitor");
                    MonitorDto monitor = serverMonitorModels.First(x => x.MonitorId == Convert.ToInt64(monitorId) && x.SerialNumber == serialNumber);
                    monitors.Add(monitor);
                }
                else
                {
                    Logger.WriteLog(EventLevel.Verbose, "DisplayStatusController::FirmwareUpdate - Multiple monitor");
                    monitors = Session["modellist"] as List<MonitorDto>;
                    Session["modellist"] = monitors;
                }

                // Sends the firmware URL text as given to every selected monitor; result true once
                // the call returns without throwing.
                serverHandler.SendFirmwareUrl(monitors, firmwareUrl);

            }
            catch (Exception ex)
            {
                Logger.WriteLog(EventLevel.Error, ex.ToString());
                return Json(new { result = false });
            }

            return Json(new { result = true });
        }
    }
}
