/*
 * Marker attribute for classes, allowed once per class and not inherited.
 */
using System;

namespace OneOf;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
sealed class GenerateOneOfAttribute : Attribute { }
