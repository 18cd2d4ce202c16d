/*
 * Declares the body parts and the kinds of rust-related items.
 */
namespace RustyBots;

public enum Part { LeftArm, RightArm, LeftLeg, RightLeg, Head }
internal enum RustyItemKind { StainlessCleaner, RustSandpaper, RepairPod }
