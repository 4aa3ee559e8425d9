// Stand-in for the host game (not the real game): players, their tumble bodies, grabbable objects, the grabber and camera.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isDisabled;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVoiceChat voiceChat;
    public PhotonView photonView;

    // The body the player has now: the tumble's while tumbling, else its own capsule.
    internal Collider Body => tumble != null && tumble.isTumbling ? tumble.GetComponent<Collider>() : GetComponent<Collider>();
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    // Host-side: takes damage (never below 0).
    public void Hurt(int damage) => health = System.Math.Clamp(health - damage, 0, maxHealth);
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerVoiceChat : MonoBehaviour
{
    // Host-side: the pitch the voice has now (1 = normal).
    public float pitchOverride = 1f;
    private float _timer;

    public void OverridePitch(float pitch, float a, float b, float c, float d, float e)
    {
        pitchOverride = pitch;
        _timer = 0.2f;
    }

    private void Update()
    {
        if (_timer > 0f && (_timer -= Time.deltaTime) <= 0f) pitchOverride = 1f;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

// The player's ragdoll body: kinematic and following the avatar, until it tumbles; then the avatar follows it.
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public PhysGrabObject physGrabObject;
    public PlayerAvatar playerAvatar;

    private static readonly Vector3 Offset = new(0f, 0.9f, 0f);
    private float _overrideTimer, _gravityTimer, _hurtTimer;
    private int _hurtDamage;

    private Rigidbody Rb => GetComponent<Rigidbody>();

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (_isTumbling == isTumbling || playerAvatar == null) return;
        if (!_isTumbling) { End(); return; }
        isTumbling = true;
        var rb = Rb;
        transform.rotation = playerAvatar.transform.rotation;
        rb.position = playerAvatar.transform.position + Offset;
        rb.velocity = Vector3.zero;
        rb.isKinematic = false;
        SetColliders(true);
    }

    public void TumbleOverrideTime(float _time) => _overrideTimer = Mathf.Max(_overrideTimer, _time);
    public void DisableCustomGravity(float _time) => _gravityTimer = Mathf.Max(_gravityTimer, _time);

    public void ImpactHurtSet(float _time, int _damage)
    {
        _hurtTimer = _time;
        _hurtDamage = _damage;
    }

    private void SetColliders(bool tumbling)
    {
        var own = GetComponent<Collider>();
        if (own != null) own.enabled = tumbling;
        var avatar = playerAvatar.GetComponent<Collider>();
        if (avatar != null) avatar.enabled = !tumbling;
    }

    private void Follow()
    {
        if (playerAvatar == null) return;
        Rb.position = playerAvatar.transform.position + Offset;
        transform.rotation = playerAvatar.transform.rotation;
    }

    // Back on its feet, on the floor under the body.
    private void End()
    {
        isTumbling = false;
        var rb = Rb;
        var feet = rb.position - Offset;
        if (Physics.Raycast(rb.position, Vector3.down, out var hit, 50f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            feet.y = hit.point.y;
        playerAvatar.transform.position = feet;
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.isKinematic = true;
        SetColliders(false);
        Follow();
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        _overrideTimer -= dt;
        _gravityTimer -= dt;
        _hurtTimer -= dt;
        if (!isTumbling) { Follow(); return; }
        var rb = Rb;
        if (_gravityTimer <= 0f) rb.velocity += Vector3.down * (5f * dt); // the tumble's own extra gravity
        if (_overrideTimer <= 0f && rb.velocity.magnitude < 0.5f) End();
    }

    private void Update()
    {
        if (playerAvatar == null) return;
        if (isTumbling) playerAvatar.transform.position = transform.position - Offset;
        else Follow();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!isTumbling || _hurtTimer <= 0f || collision.relativeVelocity.magnitude <= 3f) return;
        _hurtTimer = 0f;
        if (playerAvatar.playerHealth != null) playerAvatar.playerHealth.Hurt(_hurtDamage);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new();
    public PlayerAvatar lastPlayerGrabbing;
    public bool isEnemy;
    public float massOriginal;

    private float _zeroGravityTimer;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null) massOriginal = rb.mass;
        Refresh();
    }

    public void ResetMass()
    {
        if (rb != null) rb.mass = massOriginal;
    }

    public void OverrideZeroGravity(float time) => _zeroGravityTimer = Mathf.Max(_zeroGravityTimer, time);

    private void FixedUpdate()
    {
        if (rb != null) rb.useGravity = _zeroGravityTimer <= 0f;
        _zeroGravityTimer -= Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ResetMass();
        Refresh();
    }

    private void Refresh() => centerPoint = rb != null ? rb.worldCenterOfMass : transform.position;
}

// The local player's grab: a held body is pulled 1 m in front of the camera and faces where the camera faces.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PlayerAvatar playerAvatar;

    private void Awake()
    {
        instance = this;
        if (playerAvatar == null) playerAvatar = GetComponent<PlayerAvatar>();
    }

    // Host-side: grabs that object (letting go of any other).
    public void Grab(PhysGrabObject obj)
    {
        Release();
        if (obj == null) return;
        obj.playerGrabbing.Add(this);
        obj.lastPlayerGrabbing = playerAvatar;
        grabbedPhysGrabObject = obj;
        grabbed = true;
    }

    // Host-side: lets go; the body keeps its velocity.
    public void Release()
    {
        if (grabbedPhysGrabObject is not null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
        grabbed = false;
    }

    private void FixedUpdate()
    {
        if (!grabbed) return;
        var obj = grabbedPhysGrabObject;
        if (obj == null || obj.rb == null || !obj.gameObject.activeInHierarchy) { Release(); return; }
        var cam = Camera.main;
        if (cam == null) return;
        var target = cam.transform.position + cam.transform.forward * 1f;
        obj.rb.velocity = Vector3.ClampMagnitude((target - obj.rb.position) * 12f, 20f);
        obj.rb.angularVelocity = Vector3.zero;
        obj.transform.rotation = cam.transform.rotation;
    }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Vector3 playerOffset;

    private static readonly Vector3 Eye = new(0f, 1.6f, 0f);

    private void Awake() => instance = this;
    private void LateUpdate() => transform.localPosition = Eye + playerOffset;
}
