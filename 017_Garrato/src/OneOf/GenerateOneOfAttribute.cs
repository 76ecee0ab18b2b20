/*
 * Declares a memberless marker attribute that can be applied once per class and is not inherited
 * by subclasses.
 */
namespace OneOf;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class GenerateOneOfAttribute : Attribute;
