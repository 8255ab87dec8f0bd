/*
 * Switches itself off in Awake when its flag is set, leaving chunk and encounter control to
 * LevelDirector.
 */
using UnityEngine;

public class LevelSequenceController : MonoBehaviour
{
    [Header("Deprecated")]
    [SerializeField] private bool disableAutomatically = true;

    private void Awake()
    {
        if (disableAutomatically)
        {
            Debug.Log("[LevelSequenceController] Disabled. LevelDirector now controls chunks and encounters.");
            enabled = false;
        }
    }
}
