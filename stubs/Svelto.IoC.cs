// Stand-in for Svelto.IoC: the attribute that marks an injected member. Nothing injects here; the
// host sets such members itself.
using System;

namespace Svelto.IoC
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class InjectAttribute : Attribute
    {
    }
}
