using RoR2;
using UnityEngine;

namespace SettMod.Modules
{
    /// <summary>
    /// Sett's grit: damage taken is stored as grit, up to half the body's full health. After four
    /// seconds without damage it drains, a full gauge a second. Haymaker spends all of it.
    /// </summary>
    public class GritComponent : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        public const float decayDelay = 4f;

        private HealthComponent healthComponent;
        private float grit;
        private float timeSinceDamage;

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
        }

        public float GetCurrentGrit() => grit;

        public float GetMaxGrit() => healthComponent ? healthComponent.fullHealth * 0.5f : 0f;

        public bool IsFull() => GetMaxGrit() > 0f && grit >= GetMaxGrit();

        public void SpendAll() => grit = 0f;

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            grit = Mathf.Min(grit + damageReport.damageDealt, GetMaxGrit());
            timeSinceDamage = 0f;
        }

        private void FixedUpdate()
        {
            timeSinceDamage += Time.fixedDeltaTime;
            if (timeSinceDamage >= decayDelay) grit = Mathf.MoveTowards(grit, 0f, GetMaxGrit() * Time.fixedDeltaTime);
        }
    }
}
