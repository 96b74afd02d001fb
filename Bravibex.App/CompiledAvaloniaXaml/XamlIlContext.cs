using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The service provider that the compiled-XAML builders hand to markup extensions: it serves
    /// itself as the target, root-object and parent-stack provider, over a stack of the objects
    /// being built, so a resource lookup walks from the innermost parent outwards.
    /// </summary>
    public static class XamlIlContext
    {
        public sealed class Context<T> : IServiceProvider, IProvideValueTarget, IRootObjectProvider,
            IAvaloniaXamlIlEagerParentStackProvider, IUriContext
        {
            private readonly IServiceProvider? _parentServiceProvider;
            private readonly object[] _staticProviders;
            private readonly List<object> _parents = new();

            public Context(IServiceProvider? parentServiceProvider, object[] staticProviders, string baseUri)
            {
                _parentServiceProvider = parentServiceProvider;
                _staticProviders = staticProviders;
                BaseUri = new Uri(baseUri);
            }

            public T? RootObject { get; set; }
            public object? IntermediateRoot { get; set; }
            public object? ProvideTargetProperty { get; set; }
            public NameScope AvaloniaNameScope { get; } = new();
            public Uri BaseUri { get; set; }

            public void PushParent(object parent) => _parents.Add(parent);

            public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

            public object? GetService(Type serviceType)
            {
                if (serviceType == typeof(INameScope)) return AvaloniaNameScope;
                if (serviceType.IsInstanceOfType(this)) return this;
                return _staticProviders.FirstOrDefault(serviceType.IsInstanceOfType)
                       ?? _parentServiceProvider?.GetService(serviceType);
            }

            object IProvideValueTarget.TargetObject => _parents[^1];
            object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;
            object IRootObjectProvider.RootObject => RootObject!;
            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;

            /// <summary>The innermost parent first, then the parents of the provider this one was made in.</summary>
            public IEnumerable<object> Parents =>
                Enumerable.Reverse(_parents).Concat(ParentProvider?.Parents ?? Enumerable.Empty<object>());

            /// <summary>This context's own parents, outermost first.</summary>
            public IReadOnlyList<object> DirectParentsStack => _parents;

            public IAvaloniaXamlIlEagerParentStackProvider? ParentProvider =>
                _parentServiceProvider?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlEagerParentStackProvider;
        }
    }

    public static class XamlIlHelpers
    {
        /// <summary>The property a resource setter resolves for: the setter's value.</summary>
        public static object SetterValueProperty() => typeof(Setter).GetProperty(nameof(Setter.Value))!;
    }

    /// <summary>The static provider every compiled context carries.</summary>
    public sealed class XamlStaticProvider
    {
        public static readonly XamlStaticProvider Singleton = new();
    }
}
