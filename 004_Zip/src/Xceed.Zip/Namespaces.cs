// Namespaces the first-commit files import but that hold none of the types this port needed.
namespace Xceed.Compression.Formats { }
namespace Xceed.Cryptography { }
namespace Xceed.Utils.Diagnostics { }
namespace Xceed.Utils.Factories { }
namespace Xceed.Utils.IO { }
namespace Xceed.Utils.Messages { }
