/*
 * Plays a one-shot sprite animation on demand and hides the sprite renderer lifeTime seconds
 * later. PlayFx restarts the Animator from a clean state, and Update switches isPlaying off when
 * hideTime is reached. Missing references are filled from this GameObject before each use.
 */
using UnityEngine;

public class FxPlayer : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private Animator animator;
    [SerializeField] private SpriteRenderer spriteRenderer;

    [Header("Playback")]
    [SerializeField] private float lifeTime = 0.08f;
    [Tooltip("Имя state в Animator. Если пусто, будет играть default state.")]
    [SerializeField] private string stateName = "";

    [Header("Behaviour")]
    [SerializeField] private bool hideWhenNotPlaying = true;

    /// <summary>
    /// Time.time at which Update ends playback; PlayFx pushes it forward again on every call.
    /// </summary>
    private float hideTime;
    private bool isPlaying;

    private void Awake()
    {
        CacheRefs();

        if (hideWhenNotPlaying)
            SetVisible(false);
    }

    private void OnEnable()
    {
        CacheRefs();

        // Keeps a re-enabled object hidden unless a playback is still in progress.
        if (hideWhenNotPlaying && !isPlaying)
            SetVisible(false);
    }

    public void PlayFx()
    {
        CacheRefs();

        gameObject.SetActive(true);
        SetVisible(true);

        isPlaying = true;
        hideTime = Time.time + lifeTime;

        if (animator != null)
        {
            animator.enabled = true;
            // Rebind resets the animator's bindings and state, so a replay is not affected by the
            // previous run.
            animator.Rebind();
            animator.Update(0f);

            // НЕ делаем конфликтующие вызовы.
            // Один реальный старт анимации.
            if (!string.IsNullOrEmpty(stateName))
                animator.Play(stateName, 0, 0f);
            else
                animator.Play(0, 0, 0f);

            // Обязательный апдейт, чтобы первый кадр применился сразу
            animator.Update(0f);
        }
    }

    private void Update()
    {
        if (!isPlaying)
            return;

        if (Time.time < hideTime)
            return;

        // Playback ends even when hideWhenNotPlaying is off; only the hiding depends on that flag.
        isPlaying = false;

        if (hideWhenNotPlaying)
            SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        if (spriteRenderer != null)
            spriteRenderer.enabled = visible;
    }

    private void CacheRefs()
    {
        if (animator == null)
            animator = GetComponent<Animator>();

        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
    }
}
