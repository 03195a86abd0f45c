// Stand-in for Hangfire.Autofac (not served): a Hangfire JobActivator that resolves job types from an Autofac
// lifetime scope, one child scope per job.
using System;

namespace Hangfire.Autofac
{
    public class AutofacJobActivator : JobActivator
    {
        public static readonly object LifetimeScopeTag = "BackgroundJobScope";

        private readonly global::Autofac.ILifetimeScope _lifetimeScope;
        private readonly bool _useTaggedLifetimeScope;

        public AutofacJobActivator(global::Autofac.ILifetimeScope lifetimeScope, bool useTaggedLifetimeScope = true)
        {
            _lifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
            _useTaggedLifetimeScope = useTaggedLifetimeScope;
        }

        public override object ActivateJob(Type jobType) => global::Autofac.ResolutionExtensions.Resolve(_lifetimeScope, jobType);

        public override JobActivatorScope BeginScope(JobActivatorContext context)
        {
            return new Scope(_useTaggedLifetimeScope
                ? _lifetimeScope.BeginLifetimeScope(LifetimeScopeTag)
                : _lifetimeScope.BeginLifetimeScope());
        }

        private class Scope : JobActivatorScope
        {
            private readonly global::Autofac.ILifetimeScope _scope;

            public Scope(global::Autofac.ILifetimeScope scope)
            {
                _scope = scope;
            }

            public override object Resolve(Type type) => global::Autofac.ResolutionExtensions.Resolve(_scope, type);

            public override void DisposeScope() => _scope.Dispose();
        }
    }
}

namespace Hangfire
{
    using Hangfire.Autofac;

    public static class AutofacGlobalConfigurationExtensions
    {
        public static IGlobalConfiguration<AutofacJobActivator> UseAutofacActivator(this IGlobalConfiguration configuration,
            global::Autofac.ILifetimeScope lifetimeScope, bool useTaggedLifetimeScope = true)
        {
            return configuration.UseActivator(new AutofacJobActivator(lifetimeScope, useTaggedLifetimeScope));
        }
    }
}
