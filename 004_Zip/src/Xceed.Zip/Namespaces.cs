// Namespaces that using directives in this assembly import, though no type of this assembly lies in them.
namespace Xceed.Compression.Formats { }
namespace Xceed.Cryptography { }
namespace Xceed.Utils.Diagnostics { }
namespace Xceed.Utils.Factories { }
namespace Xceed.Utils.IO { }
namespace Xceed.Utils.Messages { }
