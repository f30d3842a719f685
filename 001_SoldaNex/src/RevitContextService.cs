/*
 * Turns Revit state into JSON strings for the HTTP routes: the two read methods pull snapshots
 * through RevitHandler on the calling thread, and HandleRefreshView queues a Revit-side update
 * through the external event. Each method catches its own exceptions and returns success false
 * with the message, so a failure comes back as JSON rather than as an exception.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SoldaNex
{
    public class RevitContextService
    {
        /// <summary>
        /// The same event the Python handler raises, as passed in by the server constructor, so a
        /// refresh and a script run share one event.
        /// </summary>
        private readonly ExternalEvent externalEvent;

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            StringEscapeHandling = StringEscapeHandling.Default,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            NullValueHandling = NullValueHandling.Ignore
        };

        public RevitContextService(ExternalEvent externalEvent)
        {
            this.externalEvent = externalEvent;
        }

        /// <summary>
        /// Repackages the RevitHandler snapshot under camel-case keys; revitLinks becomes null when
        /// there is no link data and is then left out by NullValueHandling.Ignore.
        /// </summary>
        public string HandleGetRevitInfo()
        {
            try
            {
                var revitInfo = RevitHandler.GetCurrentRevitInfo();
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    version = revitInfo.Version,
                    buildNumber = revitInfo.BuildNumber,
                    documentTitle = revitInfo.DocumentTitle,
                    documentPath = revitInfo.DocumentPath,
                    isFamilyDocument = revitInfo.IsFamilyDocument,
                    isWorkshared = revitInfo.IsWorkshared,
                    isModified = revitInfo.IsModified,
                    units = revitInfo.Units,
                    phaseCount = revitInfo.PhaseCount,
                    viewCount = revitInfo.ViewCount,
                    levelCount = revitInfo.LevelCount,
                    elementCount = revitInfo.ElementCount,
                    currentViewName = revitInfo.CurrentViewName,
                    currentViewType = revitInfo.CurrentViewType,
                    userName = revitInfo.UserName,
                    centralModelPath = revitInfo.CentralModelPath,
                    activeWorksetName = revitInfo.ActiveWorksetName,
                    revitLinks = revitInfo.RevitLinks?
                        .Select(link => new { name = link.Name, isLoaded = link.IsLoaded, elementId = link.ElementId }).ToArray(),
                    timestamp = DateTime.UtcNow
                }, jsonSettings);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Failed to get Revit info: {ex.Message}"
                }, jsonSettings);
            }
        }

        /// <summary>
        /// Returns only version and document title, the fields behind the public /revit-context
        /// route.
        /// </summary>
        public string HandleGetRevitContext()
        {
            try
            {
                var context = RevitHandler.GetQuickRevitContext();
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    version = context.Version,
                    documentTitle = context.DocumentTitle,
                    timestamp = DateTime.UtcNow
                }, jsonSettings);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Failed to get Revit context: {ex.Message}"
                }, jsonSettings);
            }
        }

        /// <summary>
        /// TriggerViewUpdate runs before Raise, so the Revit handler run that Raise queues comes
        /// after it. Raise only queues work, and the fixed 500 ms sleep blocks the calling thread
        /// without confirming the handler ran, so success here means the refresh was requested.
        /// </summary>
        public string HandleRefreshView()
        {
            try
            {
                RevitHandler.TriggerViewUpdate();
                externalEvent.Raise();
                System.Threading.Thread.Sleep(500);

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    message = "View cache refresh triggered",
                    timestamp = DateTime.UtcNow
                }, jsonSettings);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Failed to refresh view: {ex.Message}"
                }, jsonSettings);
            }
        }
    }
}
