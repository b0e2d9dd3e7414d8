// Namespaces that the UI files import (using directives) but whose types live elsewhere or are not used:
// declared so that the imports resolve.
namespace SolvaRio.Installer.Models { }
namespace SolvaRio.Installer.Progress { }
namespace SolvaRio.Installer.Services { }
namespace SolvaRio.Installer.Services.Abstractions { }
namespace SolvaRio.Installer.UI.Controllers.Interfaces { }
namespace SolvaRio.Licensing.Models { }
namespace SolvaRio.Licensing.Abstractions.Models { }
