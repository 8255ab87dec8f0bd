/*
 * Moves a detached piece in a straight line with a steady spin and a fixed downward pull, can fade
 * its sprites out, and destroys it when its lifetime runs out. Init must come before the first
 * Update: it sets the lifetime and caches the renderers and starting colours that the fade uses.
 * Without Init, lifeTime stays 0 and the piece is destroyed on its first frame.
 */
using UnityEngine;

/// <summary>
/// Летящий отвалившийся кусок корпуса.
/// Спрайт остаётся только для этого полёта.
/// </summary>
public class DetachedArmorPieceFlight : MonoBehaviour
{
    private Vector3 velocity;
    private float angularVelocity;
    private float lifeTime;
    private float timer;
    private bool fade;

    private SpriteRenderer[] renderers;
    private Color[] originalColors;

    public void Init(Vector2 velocity, float angularVelocity, float lifeTime, bool fade)
    {
        this.velocity = velocity;
        this.angularVelocity = angularVelocity;
        // Held at 0.1 s or more so that timer / lifeTime in Update never divides by zero.
        this.lifeTime = Mathf.Max(0.1f, lifeTime);
        this.fade = fade;

        renderers = GetComponentsInChildren<SpriteRenderer>(true);
        originalColors = new Color[renderers.Length];

        for (int i = 0; i < renderers.Length; i++)
            originalColors[i] = renderers[i].color;
    }

    private void Update()
    {
        timer += Time.deltaTime;

        transform.position += velocity * Time.deltaTime;
        transform.Rotate(0f, 0f, angularVelocity * Time.deltaTime);

        // A pull of 0.7 units/s² is applied after the move, so the new speed only shows next
        // frame.
        velocity.y -= 0.7f * Time.deltaTime;

        if (fade && renderers != null)
        {
            // Alpha falls linearly with elapsed time and multiplies each renderer's own starting
            // alpha. For example, halfway through a 2 s life a sprite that began at 0.8 alpha
            // shows 0.4.
            float a = Mathf.Lerp(1f, 0f, Mathf.Clamp01(timer / lifeTime));

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                    continue;

                Color c = originalColors[i];
                c.a *= a;
                renderers[i].color = c;
            }
        }

        if (timer >= lifeTime)
            Destroy(gameObject);
    }
}
