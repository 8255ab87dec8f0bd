/*
 * Animates a detached sprite piece for a fixed lifetime: each frame it falls under constant
 * gravity, spins, fades its alpha and finally destroys its own GameObject. OnEnable resets
 * velocity and timer from the serialized values, which Init can overwrite.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class ArmedArmorPieceFlyOff : MonoBehaviour
{
    [SerializeField] private float lifeTime = 0.7f;
    [SerializeField] private Vector2 startVelocity = new Vector2(4.5f, -2f);
    [SerializeField] private float gravity = -5f;
    [SerializeField] private float rotationSpeed = -420f;
    [SerializeField] private bool fadeOut = true;

    private SpriteRenderer spriteRenderer;
    private Vector2 velocity;
    private float timer;
    private Color startColor;

    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        startColor = spriteRenderer.color;
    }

    /// <summary>
    /// Only lifeTime and rotationSpeed are read every frame; startVelocity is copied into velocity
    /// in OnEnable, so a velocity passed here takes effect at the next enable.
    /// </summary>
    public void Init(Vector2 velocity, float duration, float rotationSpeedDeg)
    {
        startVelocity = velocity;
        lifeTime = duration;
        rotationSpeed = rotationSpeedDeg;
    }

    private void OnEnable()
    {
        velocity = startVelocity;
        timer = 0f;

        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        startColor = spriteRenderer.color;
    }

    private void Update()
    {
        timer += Time.deltaTime;

        velocity.y += gravity * Time.deltaTime;
        transform.position += (Vector3)(velocity * Time.deltaTime);

        transform.Rotate(0f, 0f, rotationSpeed * Time.deltaTime);

        if (fadeOut && spriteRenderer != null)
        {
            // Fade progress runs from 0 to 1 over the lifetime; with lifeTime 0.7, at timer 0.35 p
            // is 0.5 and alpha is half the starting alpha.
            float p = Mathf.Clamp01(timer / lifeTime);
            Color c = startColor;
            c.a = Mathf.Lerp(startColor.a, 0f, p);
            spriteRenderer.color = c;
        }

        if (timer >= lifeTime)
            Destroy(gameObject);
    }
}
