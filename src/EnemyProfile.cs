/*
 * Marks an enemy's category; in the editor, choosing Weak forces isWeak on, while other categories
 * leave it editable.
 */
using UnityEngine;

public class EnemyProfile : MonoBehaviour
{
    public EnemyCategory category;

    [Tooltip("Если включено — считается слабым (для пробития). Обычно Weak, но можно вручную.")]
    public bool isWeak;

    private void OnValidate()
    {
        if (category == EnemyCategory.Weak)
            isWeak = true;
    }
}
