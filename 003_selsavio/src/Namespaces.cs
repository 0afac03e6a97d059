// Namespaces of the product's other assemblies that 003's files import without using a type from them.
namespace JalviBex.WA.Utils { }
namespace JalviBex.AntiVirus.Msgs { }
namespace JalviBex.DataManager { }
namespace JalviBex.Security.SortedStreams { }
namespace JalviBex.AntiVirus.ScannerService.COMInterop { }
namespace JalviBex.AntiVirus.EXSharedMode { }
