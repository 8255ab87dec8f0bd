/*
 * Holds a read-only contact damage amount for this object, defaulting to 1.
 */
using UnityEngine;

public class DamageOnTouch : MonoBehaviour
{
    [SerializeField] private int damage = 1;

    public int Damage => damage;
}
