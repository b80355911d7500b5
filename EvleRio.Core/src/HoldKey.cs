namespace EvleRio.Core;

/// <summary>Which modifier push-to-talk "hold" mode listens to.</summary>
public enum HoldKey { RightAlt, RightControl }
