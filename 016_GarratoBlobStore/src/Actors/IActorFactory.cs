/*
 * Contract for registering a Props-building callback per actor type and creating child actors from
 * those callbacks by type.
 */
using System;
using Akka.Actor;

namespace Garrato.BlobStore.Actors;

public interface IActorFactory
{
    IActorRef CreateActor<T>(IActorContext context, string name, params object[] args) where T : ActorBase;

    void RegisterCallBack<T>(Func<ActorSystem, object[], Props> func) where T : ActorBase;
}
