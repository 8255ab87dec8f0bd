using UnityEngine;

/// <summary>
/// A scrap reward circle. The ship touching its trigger pays the scrap to the level director
/// once; uncollected circles vanish after their life time.
/// </summary>
public class ScrapCirclePickup : MonoBehaviour
{
    private LevelDirector owner;
    private int scrapAmount;
    private bool collected;

    public void Configure(LevelDirector owner, int scrapAmount, float lifeTime)
    {
        this.owner = owner;
        this.scrapAmount = scrapAmount;

        if (lifeTime > 0f)
            Destroy(gameObject, lifeTime);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // The root is checked, so a hit on any child collider of the ship counts. The flag keeps
        // two ship colliders touching in one frame from paying twice before the destroy happens.
        if (collected || !other.transform.root.CompareTag("Player"))
            return;

        collected = true;

        if (owner != null)
            owner.NotifyRewardCollected(scrapAmount);

        Destroy(gameObject);
    }
}
