/*
 * Immutable record pairing a token string with a destination URI.
 */
using System;

namespace ZenbeTro.Services.Fleet;

internal sealed record FleetPairProposal(string Token, Uri Destination);
