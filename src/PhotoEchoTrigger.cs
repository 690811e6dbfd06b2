/*
 * Detects a player hand entering or leaving a photo marker's trigger box and forwards the event to
 * the renderer by uuid: entry shows the photo and exit schedules it to hide. Only colliders with
 * an attached rigidbody are considered. A collider counts as a hand either through the hand's
 * transform hierarchy or by a hand being near the marker.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace TemporalEchoes;

[RegisterTypeInIl2Cpp]
internal sealed class PhotoEchoTrigger : MonoBehaviour
{
    private const float HandFallbackRadius = 0.55f;

    private PhotoEchoRenderer? _renderer;
    private PhotoEchoMetadata? _photo;

    /// <summary>
    /// Il2CppInterop creates injected behaviours through this pointer constructor.
    /// </summary>
    public PhotoEchoTrigger(IntPtr intPtr) : base(intPtr)
    {
    }

    /// <summary>
    /// Must be called right after AddComponent; until then both fields are null and trigger events
    /// are ignored.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    public void Initialize(PhotoEchoRenderer renderer, PhotoEchoMetadata photo)
    {
        _renderer = renderer;
        _photo = photo;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_renderer == null || _photo == null || other == null || !other.attachedRigidbody)
        {
            return;
        }

        if (!IsPlayerHand(other))
        {
            return;
        }

        _renderer.ShowPhoto(_photo.uuid);
    }

    private void OnTriggerExit(Collider other)
    {
        if (_renderer == null || _photo == null || other == null || !other.attachedRigidbody)
        {
            return;
        }

        if (!IsPlayerHand(other))
        {
            return;
        }

        _renderer.ScheduleHidePhoto(_photo.uuid);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private bool IsPlayerHand(Collider other)
    {
        Transform? leftHand = BoneLib.Player.LeftHand != null ? BoneLib.Player.LeftHand.transform : null;
        Transform? rightHand = BoneLib.Player.RightHand != null ? BoneLib.Player.RightHand.transform : null;

        Transform colliderTransform = other.transform;
        Transform? bodyTransform = other.attachedRigidbody != null ? other.attachedRigidbody.transform : null;

        if (IsSameOrChild(colliderTransform, leftHand) || IsSameOrChild(bodyTransform, leftHand))
        {
            return true;
        }

        if (IsSameOrChild(colliderTransform, rightHand) || IsSameOrChild(bodyTransform, rightHand))
        {
            return true;
        }

        // As a fallback, any rigidbody collider counts while either hand is within 0.55 units of
        // the marker centre. So an object that enters while a hand hovers 0.4 units away also
        // shows the photo.
        return IsHandNear(leftHand) || IsHandNear(rightHand);
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private bool IsHandNear(Transform? hand)
    {
        return hand != null
               && Vector3.Distance(hand.position, transform.position) <= HandFallbackRadius;
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private static bool IsSameOrChild(Transform? candidate, Transform? parent)
    {
        return candidate != null
               && parent != null
               && (candidate == parent || candidate.IsChildOf(parent));
    }
}
