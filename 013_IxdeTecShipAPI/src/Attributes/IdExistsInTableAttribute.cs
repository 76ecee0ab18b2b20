/*
 * Rejects a request before the action runs unless a numeric id exists in the table described by a
 * TablePrimaryKeyPairing type. The id is taken from route values, or else from the query string.
 * IdExistsInTableAttribute supplies the id name and table type, and the filter gets IMediator from
 * services to run the existence query. Several uses can check several ids on one action.
 */
namespace IxdeTec.Ship.API.Attributes
{
    using System;
    using System.Threading.Tasks;
    using IxdeTec.Ship.API.Controllers.Base;
    using IxdeTec.Ship.Application.Domain.Shared;
    using IxdeTec.Ship.Application.Domain.Shared.Queries;
    using Microsoft.AspNetCore.Http;
    using MediatR;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Filters;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class IdExistsInTableAttribute : TypeFilterAttribute
    {
        public IdExistsInTableAttribute(string idName, Type table) : base(typeof(IdExistsInTableFilter))
        {
            Arguments = [idName, table];
        }
    }

    public class IdExistsInTableFilter : IAsyncAuthorizationFilter
    {
        private readonly string _idName;
        private readonly Type _table;
        private readonly IMediator _mediator;

        public IdExistsInTableFilter(string idName, Type table, IMediator mediator)
        {
            _idName = idName;
            _table = table;
            _mediator = mediator;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // A route value wins. When it is absent the query-string value is used, and a missing
            // query key gives an empty value that fails the parse below.
            var value = context.RouteData.Values[_idName] ?? context.HttpContext.Request.Query[_idName];
            if (!long.TryParse(value?.ToString(), out var id))
            {
                context.Result = new BadRequestResult(); // query string is not valid and does not include the correct id 
                return;
            }

            // The table type needs a parameterless constructor and must be a
            // TablePrimaryKeyPairing, or creation or the cast throws.
            var info = (TablePrimaryKeyPairing)Activator.CreateInstance(_table);
            if (!await _mediator.Send(new IdExistsInTableQuery { TableInfo = info, ColumnValue = id }, context.HttpContext.RequestAborted))
            {
                // Example: idName "shipId" with no matching row returns 404 with the message
                // 'shipId' not found.
                context.Result = BaseController.NotFound(context.HttpContext, $"'{_idName}' not found");
            }
        }

    }
}
