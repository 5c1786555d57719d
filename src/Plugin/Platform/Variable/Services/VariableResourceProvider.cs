/*
 * Presents variables from the variable service as Variable-kind resources. Listing, existence
 * checks and display names resolve a reference's Guid through the service; other kinds and empty
 * Guids count as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Core.Resources;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Variable.Services;

[Singleton<IResourceProvider>]
public sealed class VariableResourceProvider : IResourceProvider
{
    private readonly IVariableService _variableService;

    public VariableResourceProvider(IVariableService variableService)
    {
        _variableService = variableService ?? throw new ArgumentNullException(nameof(variableService));
    }

    public bool Handles(ResourceKind kind)
        => kind == ResourceKind.Variable;

    public IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope)
    {
        if (!Handles(kind))
        {
            return Array.Empty<ResourceRef>();
        }

        // Variables with an empty Id are dropped so that no listed reference carries the Id that
        // FindVariable rejects; the scope argument is not used.
        return _variableService.GetAll()
            .Where(variable => variable.Id != Guid.Empty)
            .Select(variable => ResourceRef.Variable(variable.Id))
            .ToArray();
    }

    public string GetDisplayName(in ResourceRef r)
    {
        var def = FindVariable(in r);
        if (def is null)
        {
            return r.ToString();
        }

        // With no display name, the path alone is returned; with both, a name Speed and path a/b
        // give "Speed (a/b)".
        if (string.IsNullOrWhiteSpace(def.DisplayName))
        {
            return def.Path;
        }

        return string.IsNullOrWhiteSpace(def.Path)
            ? def.DisplayName
            : $"{def.DisplayName} ({def.Path})";
    }

    public bool Exists(in ResourceRef r)
        => FindVariable(in r) is not null;

    private VariableDef? FindVariable(in ResourceRef r)
    {
        if (!Handles(r.Kind) || r.Id == Guid.Empty)
        {
            return null;
        }

        // Lookup takes two steps: the runtime variable by Id, then its definition by that
        // variable's path, and either step can end in null.
        var runtimeVariable = _variableService.GetById(r.Id);
        return runtimeVariable is null
            ? null
            : _variableService.GetDef(runtimeVariable.Value.Path);
    }
}
