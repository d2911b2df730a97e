/*
 * Declares an empty, sealed internal marker attribute in System.Runtime.CompilerServices.
 */
using System;

namespace System.Runtime.CompilerServices;

internal sealed class IsReadOnlyAttribute : Attribute { }
