/*
 * Lets a text echo marker react when the player's hand enters it. EchoRenderer adds this component
 * next to a trigger BoxCollider and must call Initialize, since triggers are ignored before that.
 * OnTriggerEnter then accepts only rigidbody colliders that belong to either hand's hierarchy or
 * that arrive while a hand is near. It forwards the message to NotifyFromTrigger, which applies
 * the cooldown.
 */
using System;
using BoneLib;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;

namespace TemporalEchoes;

[RegisterTypeInIl2Cpp]
internal sealed class EchoTrigger : MonoBehaviour
{
    private const float HandFallbackRadius = 0.55f;

    private EchoRenderer? _renderer;
    private EchoMessage? _message;

    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap injected components.
    /// </summary>
    public EchoTrigger(IntPtr intPtr) : base(intPtr)
    {
    }

    [HideFromIl2Cpp]
    public void Initialize(EchoRenderer renderer, EchoMessage message)
    {
        _renderer = renderer;
        _message = message;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_renderer == null || _message == null)
            return;
        if (other == null || other.attachedRigidbody == null)
            return;
        if (!IsPlayerHand(other))
            return;

        _renderer.NotifyFromTrigger(_message);
    }

    [HideFromIl2Cpp]
    private bool IsPlayerHand(Collider other)
    {
        var leftHand = Player.LeftHand != null ? Player.LeftHand.transform : null;
        var rightHand = Player.RightHand != null ? Player.RightHand.transform : null;
        var otherTransform = other.transform;
        var otherBodyTransform = other.attachedRigidbody != null ? other.attachedRigidbody.transform : null;

        if (IsSameOrChild(otherTransform, leftHand) || IsSameOrChild(otherBodyTransform, leftHand))
            return true;
        if (IsSameOrChild(otherTransform, rightHand) || IsSameOrChild(otherBodyTransform, rightHand))
            return true;

        // As a fallback, any rigidbody entering while either hand is within 0.55 m of the marker
        // centre counts: a hand 0.5 m away triggers, one 0.6 m away does not.
        return IsHandNear(leftHand) || IsHandNear(rightHand);
    }

    [HideFromIl2Cpp]
    private bool IsHandNear(Transform? hand)
    {
        return hand != null && Vector3.Distance(hand.position, transform.position) <= HandFallbackRadius;
    }

    [HideFromIl2Cpp]
    private static bool IsSameOrChild(Transform? candidate, Transform? parent)
    {
        return candidate != null && parent != null && (candidate == parent || candidate.IsChildOf(parent));
    }
}
