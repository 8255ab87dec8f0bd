/*
 * Bundles a damage amount with its KillSource and an optional instigating GameObject. The Unknown
 * helper builds one with KillSource.Unknown and no instigator.
 */
using System;
using UnityEngine;

[Serializable]
public struct DamageInfo
{
    public int amount;
    public KillSource source;
    public GameObject instigator;

    public DamageInfo(int amount, KillSource source, GameObject instigator = null)
    {
        this.amount = amount;
        this.source = source;
        this.instigator = instigator;
    }

    public static DamageInfo Unknown(int amount = 0)
    {
        return new DamageInfo(amount, KillSource.Unknown, null);
    }
}
