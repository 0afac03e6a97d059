// Namespaces of the product's other assemblies that 004's files import without using a type from them.
namespace JalviBex.FSAVCIPC { }
