// Stand-in for Yarn Spinner's inspector attributes (Yarn.Unity.Attributes) and the namespaces the game imports
// without using their types (Yarn.Saliency, Yarn.Unity.ActionMarkupHandlers). Attributes only mark fields.
using System;
using UnityEngine;

namespace Yarn.Unity.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LabelAttribute : PropertyAttribute { public readonly string Label; public LabelAttribute(string label) { Label = label; } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ShowIfAttribute : PropertyAttribute { public readonly string Condition; public ShowIfAttribute(string condition) { Condition = condition; } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MustNotBeNullAttribute : PropertyAttribute
    {
        public readonly string Label;
        public MustNotBeNullAttribute(string label = null) { Label = label; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MustNotBeNullWhenAttribute : PropertyAttribute
    {
        public readonly string Condition, Label;
        public MustNotBeNullWhenAttribute(string condition, string label = null) { Condition = condition; Label = label; }
    }
}

namespace Yarn.Saliency
{
    public static class EnumerableRandomExtension
    {
        /// <summary>A random element of the sequence (the engine stand-in's seeded random).</summary>
        public static T RandomElement<T>(this System.Collections.Generic.IEnumerable<T> enumerable)
        {
            var items = System.Linq.Enumerable.ToList(enumerable);
            return items[UnityEngine.Random.Range(0, items.Count)];
        }
    }
}

namespace Yarn.Unity.ActionMarkupHandlers
{
    internal static class NamespaceAnchor { }
}
