namespace TellaNex.Tests;

/// <summary>Tests that set environment variables (PJ_DATA_DIR…) run one at a time.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public class EnvCollection {}
