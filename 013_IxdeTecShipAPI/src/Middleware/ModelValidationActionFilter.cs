/*
 * Before the action runs, validates every non-null action argument with the FluentValidation
 * validator registered for its type. Collections are validated item by item against the validator
 * of their element type. All messages are merged into one dictionary keyed by property name. If
 * any error is found, the action is skipped and a 400 ValidationProblemDetails is returned;
 * otherwise the pipeline continues.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace IxdeTec.Ship.API.Middleware;

public class ModelValidationActionFilter : IAsyncActionFilter
{
    private readonly IServiceProvider _serviceProvider;

    public ModelValidationActionFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var allErrors = new Dictionary<string, string[]>();

        foreach (var (_, value) in context.ActionArguments)
        {
            if (value is not null)
                await ValidateModel(value, allErrors);
        }

        // A single error in any argument blocks the whole action.
        if (allErrors.Any())
        {
            context.Result = new BadRequestObjectResult(new ValidationProblemDetails(allErrors));
        }
        else
        {
            await next();
        }
    }

    public async Task ValidateModel(object model, Dictionary<string, string[]> allErrors)
    {
        var (modelType, isEnumerable) = GetModelType(model);

        if (modelType is null) return;

        var validatorType = typeof(IValidator<>).MakeGenericType(modelType);

        var validator = _serviceProvider.GetService(validatorType) as IValidator;

        // Types without a registered validator are not validated and add no errors.
        if (validator == null) return;

        if (isEnumerable)
        {
            if (model is System.Collections.IEnumerable list)
            {
                await ValidateList(validator, list, allErrors);
                return;
            }
        }

        await ValidateObject(validator, model, allErrors);
    }

    public static (Type? Type, bool IsEnumerable) GetModelType(object model)
    {
        var modelType = model.GetType();
        var isEnumerable = IsIEnumerable(modelType);

        switch (isEnumerable)
        {
            case false:
                return (modelType, false);
            default:
                // Generic collections yield their first type argument and arrays yield their
                // element type, so List<Foo> and Foo[] both map to Foo. A non-generic collection
                // yields null, and ValidateModel skips it.
                var innerType = modelType.GetGenericArguments().FirstOrDefault() ?? modelType.GetElementType();

                return (innerType, true);
        }
    }

    private static async Task ValidateList(IValidator validator, System.Collections.IEnumerable list,
        Dictionary<string, string[]> allErrors)
    {
        foreach (var item in list)
        {
            await ValidateObject(validator, item, allErrors);
        }
    }

    private static async Task ValidateObject(IValidator validator, object value, Dictionary<string, string[]> allErrors)
    {
        var context = new ValidationContext<object>(value);
        var validationResult = await validator.ValidateAsync(context);

        foreach (var error in validationResult.Errors)
        {
            // If the key (propertyName) is already in the dictionary - then the "TryAdd" will be skipped.
            allErrors.TryAdd(error.PropertyName, new List<string> { error.ErrorMessage }.ToArray());
        }
    }

    private static bool IsIEnumerable(Type type)
    {
        // Strings implement IEnumerable of char but are treated as single values here.
        return (type != typeof(string)) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
    }
}
