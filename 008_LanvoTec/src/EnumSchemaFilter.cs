/*
 * Adds enum details to generated Swagger schemas. For a schema whose type is an enum, it writes
 * the member names into an x-enum-varnames extension and appends a "Possible values" list to the
 * description. Non-enum schemas are left as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace LanvoTec;

// Filter to implement detailed Enum descriptions in Swagger 
// https://stackoverflow.com/questions/43377575/how-to-set-custom-enum-descriptions-using-swashbuckle
public class EnumSchemaFilter: ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        switch (schema)
        {
            case OpenApiSchema model:
                Type type = context.Type;
                // Each schema passes through this filter, so non-enum types return here without
                // changes.
                if (!type.IsEnum)
                {
                    return;
                }
                string[] enumNames = Enum.GetNames(type);
                var jsonArray = new JsonArray();
                foreach (string item in enumNames)
                {
                    jsonArray.Add(item);
                }
                // Extensions can be null on a new schema, so it is created before the key is
                // written.
                model.Extensions ??= new Dictionary<string, IOpenApiExtension>();
                model.Extensions["x-enum-varnames"] = new JsonNodeExtension(jsonArray);
                OpenApiSchema obj = model;
                // Each member becomes "number = name". For example, an enum with Red = 0 and Blue
                // = 2 adds "Possible values: 0 = Red, 2 = Blue".
                obj.Description = obj.Description + "Possible values: " + string.Join(", ", Enum.GetValues(type).Cast<Enum>().Select((Enum e) => $"{Convert.ToInt32(e)} = {e}"));
                break;
        }
    }
}
