/*
 * Carries the wizard in both directions: the project and template lists rendered by Connect, and
 * the chosen template id and project ids posted back.
 */
using System.Collections.Generic;
using Countersoft.Gemini.Extensibility.Apps;
using System.Web.Mvc;

namespace Migration
{
    public class MigrationProjectsModel
    {
        public IEnumerable<SelectListItem> ProjectList { get; set; }
        public IEnumerable<SelectListItem> TemplateList { get; set; }
        public int Template { get; set; }
        public List<int> Projects { get; set; }
    }
}
