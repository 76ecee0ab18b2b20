/*
 * Requires at least Write level on one of the listed permissions; TypeFilterAttribute builds a
 * CanAccessFilter and takes its IMediator from services.
 */
namespace IxdeTec.Ship.API.Attributes
{
    using System;
    using IxdeTec.Ship.Application.Dtos.Account;
    using Microsoft.AspNetCore.Mvc;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CanWriteAttribute : TypeFilterAttribute
    {
        public CanWriteAttribute(params Permission[] permission) : base(typeof(CanAccessFilter))
        {
            Arguments = [permission, PermissionLevel.Write];
        }
    }
}
