using System.Collections.Generic;

namespace FenroDex.Services;

/// <summary>An OpenShock hub (device) and its shockers, as <c>/1/shockers/own</c> lists them.</summary>
public sealed record OpenShockHub(string Id, string Name, IReadOnlyList<OpenShockShocker> Shockers);

/// <summary>One shocker on an <see cref="OpenShockHub"/>.</summary>
public sealed record OpenShockShocker(string Id, string Name, string Model, bool IsPaused);
