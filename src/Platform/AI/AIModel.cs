namespace Obdevel.Platform.AI;

/// <summary>One model a provider offers: the id its API takes, and the name shown for it.</summary>
internal sealed record AIModel(string Id, string Name);
