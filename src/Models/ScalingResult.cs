namespace PriveLix;

/// <summary>What the registry path of full-panel scaling did.</summary>
public enum ScalingResult { Unsupported, NotWritten, Written }
