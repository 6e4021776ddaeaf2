using DrasaVex.Crypto;
using DrasaVex.Smux;

namespace DrasaVex.Services.Tunnel;

/// <summary>
/// 一个出站报文要走的流，以及加密它用的密钥。
/// </summary>
internal readonly record struct TunnelOutboundRoute(SMuxStream Stream, DrasaVexChacha20Crypto Crypto);
