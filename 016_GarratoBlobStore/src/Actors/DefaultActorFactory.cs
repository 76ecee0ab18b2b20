/*
 * Maps each actor type to a registered callback that builds its Props, and creates actors from it
 * as children of the given context. A type must be registered through RegisterCallBack before
 * CreateActor is asked for it, or CreateActor throws.
 */
using System;
using System.Collections.Generic;
using Akka.Actor;

namespace Garrato.BlobStore.Actors;

public class DefaultActorFactory : IActorFactory
{
    private readonly Dictionary<Type, Func<ActorSystem, object[], Props>> _callbacks = new();
    public IActorRef CreateActor<T>(IActorContext context, string name, params object[] args) where T : ActorBase
    {
        if (!_callbacks.TryGetValue(typeof(T), out var func))
        {
            throw new InvalidOperationException("No callback registered for " + typeof(T).Name);
        }

        var props = func.Invoke(context.System, args);
        return context.ActorOf(props, name);
    }

    public void RegisterCallBack<T>(Func<ActorSystem, object[], Props> func) where T : ActorBase
    {
        // Dictionary.Add throws if the same actor type is registered a second time.
        _callbacks.Add(typeof(T), func);
    }
}
