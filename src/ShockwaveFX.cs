/*
 * Grows a spawned object's uniform scale from startScale to endScale and fades its sprite alpha
 * from 1 to 0 over duration seconds, then destroys the object.
 */
using UnityEngine;

public class ShockwaveFX : MonoBehaviour
{
    [SerializeField] private float duration = 0.25f;
    [SerializeField] private float startScale = 0.2f;
    [SerializeField] private float endScale = 2.2f;
    [SerializeField] private SpriteRenderer sr;

    private float startTime;

    private void Awake()
    {
        if (sr == null)
        {
            sr = GetComponentInChildren<SpriteRenderer>();
        }
    }

    private void OnEnable()
    {
        startTime = Time.time;

        transform.localScale = Vector3.one * startScale;
    }

    /// <summary>
    /// Progress is time since OnEnable divided by duration; with the defaults, 0.125 s in gives
    /// scale 1.2 and alpha 0.5.
    /// </summary>
    private void Update()
    {
        float t = (Time.time - startTime) / duration;

        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        float scale = Mathf.Lerp(startScale, endScale, t);

        transform.localScale = Vector3.one * scale;

        if (sr != null)
        {
            Color color = sr.color;
            color.a = Mathf.Lerp(1f, 0f, t);
            sr.color = color;
        }
    }
}
