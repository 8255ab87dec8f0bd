using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Asset holding every run contract. The serialized list may contain null slots, which readers
/// skip.
/// </summary>
[CreateAssetMenu(
    menuName = "Meta/Run Contract Database",
    fileName = "RunContractDatabase"
)]
public class RunContractDatabaseSO : ScriptableObject
{
    [SerializeField]
    private List<RunContractDefinition> contracts = new List<RunContractDefinition>();

    public IReadOnlyList<RunContractDefinition> Contracts => contracts;

    public int Count => contracts == null ? 0 : contracts.Count;

    /// <summary>
    /// Ids match trimmed and case-insensitively, since saves store them lower-cased. Returns null
    /// when nothing matches.
    /// </summary>
    public RunContractDefinition GetById(string contractId)
    {
        if (contracts == null || string.IsNullOrWhiteSpace(contractId))
            return null;

        string id = contractId.Trim();

        for (int i = 0; i < contracts.Count; i++)
        {
            RunContractDefinition definition = contracts[i];

            if (definition != null && definition.contractId != null &&
                string.Equals(definition.contractId.Trim(), id, StringComparison.OrdinalIgnoreCase))
            {
                return definition;
            }
        }

        return null;
    }
}
