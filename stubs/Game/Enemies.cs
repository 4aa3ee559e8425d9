// Stand-in for the host game (not the real game): enemies, their health, stun, vision, body, spawning and director.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum EnemyState { Roaming, Stunned, Despawn }

public class Enemy : MonoBehaviour
{
    public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

    public EnemyType Type;
    public EnemyState CurrentState;
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public bool HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public bool HasHealth;
    public EnemyHealth Health;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public bool HasVision;
    public EnemyVision Vision;
    public int StuckCount;

    private float _chaseDisabledTimer;

    public void DisableChase(float time) => _chaseDisabledTimer = Mathf.Max(_chaseDisabledTimer, time);

    private void Update() => _chaseDisabledTimer -= Time.deltaTime;

    // A state still Despawn after every Update takes the enemy away.
    private void LateUpdate()
    {
        if (CurrentState == EnemyState.Despawn && EnemyParent != null) EnemyParent.Despawn();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public bool impactHurt;

    private int _max;

    private void Awake() => _max = healthCurrent;

    public void Hurt(int damage, Vector3 direction)
    {
        if (healthCurrent <= 0) return;
        healthCurrent = System.Math.Max(0, healthCurrent - damage);
        var enemy = GetComponent<Enemy>();
        if (healthCurrent == 0 && enemy != null) enemy.CurrentState = EnemyState.Despawn;
    }

    internal void Restore() => healthCurrent = _max;
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time) => stunTimer = time;

    private void Update()
    {
        var enemy = GetComponent<Enemy>();
        if (stunTimer <= 0f || enemy == null) return;
        stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
        if (enemy.CurrentState != EnemyState.Despawn) enemy.CurrentState = stunTimer > 0f ? EnemyState.Stunned : EnemyState.Roaming;
    }
}

public class EnemyVision : MonoBehaviour
{
    private float _disabledTimer;

    public void DisableVision(float time) => _disabledTimer = Mathf.Max(_disabledTimer, time);

    private void Update() => _disabledTimer -= Time.deltaTime;
}

public class GrabForce : ScriptableObject
{
    public float amount;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool playerHurtDisable;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f;
    public float grabTimeMax = 2f;
    public bool hasShakeRelease = true;
    public float disableFollowPositionTimer;
    public float disableFollowRotationTimer;

    internal Transform visual; // the enemy's look, kept on the body

    // While roaming and free, the body keeps to its follow target (where the enemy's mind wants it).
    private void FixedUpdate()
    {
        var rb = GetComponent<Rigidbody>();
        if (enemy == null || followTarget == null || rb == null || rb.isKinematic || enemy.CurrentState != EnemyState.Roaming) return;
        if (physGrabObject != null && physGrabObject.playerGrabbing.Count > 0) return;
        if (disableFollowPositionTimer <= 0f) rb.velocity = Vector3.ClampMagnitude((followTarget.position - rb.position) * 10f, 4f);
        if (disableFollowRotationTimer > 0f) return;
        rb.angularVelocity = Vector3.zero;
        transform.rotation = followTarget.rotation;
    }

    private void Update()
    {
        disableFollowPositionTimer = Mathf.Max(0f, disableFollowPositionTimer - Time.deltaTime);
        disableFollowRotationTimer = Mathf.Max(0f, disableFollowRotationTimer - Time.deltaTime);
        if (visual == null) return;
        visual.position = transform.position;
        visual.rotation = transform.rotation;
    }
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
    public Enemy Enemy;
    public PhotonView photonView;
    public string enemyName;
    public GameObject EnableObject;
    public float DespawnedTimer;

    internal Vector3 spawnPosition;
    private float _spawnedPauseTimer;

    public void SpawnedTimerPause(float _time) => _spawnedPauseTimer = Mathf.Max(_spawnedPauseTimer, _time);

    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        if (Enemy != null) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null) EnableObject.SetActive(false);
        DespawnedTimer = 60f;
    }

    private void Update()
    {
        _spawnedPauseTimer -= Time.deltaTime;
        if (Spawned) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer <= 0f) Respawn();
    }

    // Back at its spawn point, whole and roaming.
    private void Respawn()
    {
        DespawnedTimer = 0f;
        if (Enemy != null)
        {
            if (Enemy.Health != null) Enemy.Health.Restore();
            if (Enemy.StateStunned != null) Enemy.StateStunned.stunTimer = 0f;
            Enemy.CurrentState = EnemyState.Roaming;
            var body = Enemy.Rigidbody != null ? Enemy.Rigidbody.GetComponent<Rigidbody>() : null;
            if (body != null)
            {
                body.position = spawnPosition;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.transform.rotation = Quaternion.identity;
            }
        }
        if (EnableObject != null) EnableObject.SetActive(true);
        Spawned = true;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();

    private void Awake() => instance = this;
}
