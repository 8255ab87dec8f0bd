/*
 * Tells its owning LevelChunk, once, that an object tagged Player has entered this 2D trigger
 * collider. The collider is forced to be a trigger whenever the component is reset or validated in
 * the editor. LevelChunk assigns the owner and clears the latch through ResetRuntimeState when the
 * chunk is configured again.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class ChunkEndTrigger : MonoBehaviour
{
    [SerializeField] private LevelChunk ownerChunk;

    private bool triggered;

    private void Reset()
    {
        GetComponent<Collider2D>().isTrigger = true;
    }

    private void OnValidate()
    {
        Collider2D collider = GetComponent<Collider2D>();

        if (collider != null)
        {
            collider.isTrigger = true;
        }
    }

    public void SetOwner(LevelChunk chunk)
    {
        ownerChunk = chunk;
    }

    public void ResetRuntimeState()
    {
        triggered = false;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (triggered)
        {
            return;
        }

        if (!other.CompareTag("Player"))
        {
            return;
        }

        // The latch is set before the owner check, so a missing owner is logged only once.
        triggered = true;

        if (ownerChunk == null)
        {
            Debug.LogError("[ChunkEndTrigger] Owner chunk is missing on " + name);
            return;
        }

        ownerChunk.OnPlayerReachedEnd();
    }
}
