// Platform namespaces that the first commit's files import but that hold no type this build needs.
// Declaring them keeps those using directives valid without empty placeholder types.
namespace Allabex.Composite.Control.Configuration { }
namespace Allabex.Configuration.Lib.Debug { }
namespace Allabex.Core.Chips.DataProviders.MSSQL { }
namespace Allabex.Core.Data.Norm { }
namespace Allabex.Core.Diagnostic.Logging { }
namespace Allabex.Core.DomainModels.Common { }
namespace Allabex.Core.DomainObjects.Abstract { }
namespace Allabex.Core.DomainObjects.Aspect { }
namespace Allabex.Core.DomainObjects.Common { }
namespace Allabex.Core.DomainObjects.Common.EnumsCore { }
namespace Allabex.Core.ExcelProcessor { }
namespace Allabex.Core.Filters { }
namespace Allabex.Core.Multilingualization { }
namespace Allabex.Core.Platform.Common { }
namespace Allabex.Core.Serialization.Json.Session { }
namespace Allabex.Core.Utils { }
namespace Allabex.Core.WcfUploadService { }
namespace Allabex.Meta.Service { }
namespace web_core.Services { }
namespace web_core.Controllers { }
namespace Allabex.Core.WcfUploadService.WCF.Utils { }
