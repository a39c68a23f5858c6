/*
 * Data carriers for a creature location search: the query's scope, whether it succeeded and
 * finished, an error text, and hits with prefab, position and kind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SoltaTor;

public enum LocationQueryScope { NearbyOnly, LocalWorldFile, SupportedServer }
public enum LocationHitKind { NearbyCreature, StoredCreature }

public sealed class LocationHit {
    public string Prefab;
    public Vector3 Position;
    public LocationHitKind Kind;
}

public sealed class LocationQueryResult {
    public LocationQueryScope Scope;
    public bool Succeeded;
    public bool SearchComplete;
    public string Error;
    public readonly List<LocationHit> Hits = new List<LocationHit>();
}
