/*
 * Feeds the settings view's version dropdown; each GeminiVersions entry gives one option's value
 * and text.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Migration
{
    public class MigrationSettingsModel
    {
        public IEnumerable<SelectListItem> GeminiVersionList { get; set; }


    }

    public class GeminiVersions
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
