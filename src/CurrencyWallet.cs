/*
 * Keeps the player's coin count and stores it in PlayerPrefs under one key. Awake loads the saved
 * value, which replaces whatever the inspector field held. Every change is written and flushed to
 * disk at once, and then OnCoinsChanged is raised with the new total. AddEarned also reports the
 * amount to GameplayEventHub, but only when coins were actually added.
 */
using System;
using UnityEngine;

/// <summary>
/// Persistent coin wallet.
/// Reads and saves "COINS" through PlayerPrefs.
/// </summary>
public class CurrencyWallet : MonoBehaviour
{
    private const string CoinsKey = "COINS";
    private const int DefaultCoins = 0;

    [Header("Runtime")]
    [SerializeField, Min(0)] private int coins;

    public int Coins => coins;

    public event Action<int> OnCoinsChanged;

    private void Awake()
    {
        ReloadFromSave();
    }

    public void ReloadFromSave()
    {
        // A negative stored value is read back as zero.
        coins = Mathf.Max(
            0,
            PlayerPrefs.GetInt(CoinsKey, DefaultCoins));

        NotifyChanged();
    }

    public void Add(int amount)
    {
        AddInternal(amount);
    }

    public void AddEarned(
        int amount,
        ScrapEarnSource source,
        string reason = "",
        bool countsTowardRunContract = true)
    {
        // A zero or negative amount adds nothing and reports nothing.
        if (AddInternal(amount))
        {
            GameplayEventHub.ReportScrapEarned(
                amount,
                source,
                reason,
                true,
                countsTowardRunContract);
        }
    }

    /// <summary>
    /// Debug helper for the context menu.
    /// </summary>
    [ContextMenu("Add 10000 Coins")]
    public void Add10000()
    {
        AddInternal(10000);
    }

    public bool CanSpend(int amount)
    {
        // Zero and negative amounts are rejected, so Spend can never raise the balance.
        return amount > 0 && coins >= amount;
    }

    public bool Spend(int amount)
    {
        if (!CanSpend(amount))
        {
            return false;
        }

        coins -= amount;
        SaveAndNotify();
        return true;
    }

    public void SetCoins(int value)
    {
        coins = Mathf.Max(0, value);
        SaveAndNotify();
    }

    [ContextMenu("Reset Wallet To Zero")]
    public void ResetWallet()
    {
        coins = 0;
        SaveAndNotify();
    }

    private bool AddInternal(int amount)
    {
        // Non-positive amounts are ignored without saving or raising the event.
        if (amount <= 0)
        {
            return false;
        }

        coins += amount;
        SaveAndNotify();
        return true;
    }

    private void SaveAndNotify()
    {
        PlayerPrefs.SetInt(CoinsKey, coins);
        PlayerPrefs.Save();
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        OnCoinsChanged?.Invoke(coins);
    }
}
