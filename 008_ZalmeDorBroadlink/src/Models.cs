/*
 * Maps the integer type ids that devices report to DeviceModel records, and derives each model's
 * capability flags (remote, plug, socket count, energy, night light, RF, kind) from its family and
 * model name. Models.Of is the lookup entry point: ids found in the table return their shared
 * record, and any other id gets a fresh Unknown-family record whose flags all come out false or
 * zero and whose Kind is "other". BroadlinkException carries a message plus an optional integer
 * code.
 */
using System;
using System.Collections.Generic;

namespace ZalmeDor.Broadlink;

/// <summary>A known device model (type id → family + name + maker).</summary>
public sealed record DeviceModel(Family Family, string Model, string Maker)
{
    /// <summary>
    /// Only the two remote families count, so an unknown id or an A1 sensor is never a remote.
    /// </summary>
    public bool Remote => Family is Family.Rm or Family.Rm4;
    /// <summary>
    /// Mp1 is listed here as well, so multi-socket strips still count as plugs for Kind and
    /// Sockets.
    /// </summary>
    public bool Plug => Family is Family.Sp1 or Family.Sp2 or Family.Sp2s or Family.Sp3
                                 or Family.Sp3s or Family.Sp4 or Family.Sp4b or Family.Mp1;
    /// <summary>
    /// Mp1 is tested before Plug because it is also a plug; reversing the order would give it 1
    /// instead of 4. For example, Mp1 gives 4, Sp3 gives 1 and Rm4 gives 0.
    /// </summary>
    public int Sockets => Family == Family.Mp1 ? 4 : Plug ? 1 : 0;
    /// <summary>
    /// True only for Sp2s and Sp3s, so plain Sp2 or Sp4 plugs report false even though they are
    /// plugs.
    /// </summary>
    public bool Energy => Family is Family.Sp2s or Family.Sp3s;
    /// <summary>
    /// True for Sp3, Sp4 and Sp4b only. Sp3s and Mp1 are excluded.
    /// </summary>
    public bool NightLight => Family is Family.Sp3 or Family.Sp4 or Family.Sp4b;
    /// <summary>Only Pro-line remotes learn RF.</summary>
    public bool Rf(int type) => Remote && Model.Contains("pro", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Checks run in order, remote then plug then A1, so each family lands in exactly one label.
    /// Families such as Other or Unknown fall through to "other".
    /// </summary>
    public string Kind => Remote ? "remote" : Plug ? "plug" : Family == Family.A1 ? "sensor" : "other";
}

/// <summary>
/// The type→model table: ids, families and friendly names of known devices.
/// </summary>
public static class Models
{
    /// <summary>
    /// Shorthand for building table entries. The maker defaults to "Broadlink" when omitted, so
    /// only third-party or OEM rows pass a third argument.
    /// </summary>
    private static DeviceModel M(Family f, string m, string maker = "Broadlink") => new(f, m, maker);

    /// <summary>
    /// Entries use indexer assignment, so a repeated key would silently overwrite the earlier row
    /// instead of throwing. Several ids deliberately share the same model name with different
    /// families, such as "SP mini 3" under Sp2, Sp4 and Rm4. Keep the family correct per id,
    /// because every flag on DeviceModel is derived from it.
    /// </summary>
    public static readonly Dictionary<int, DeviceModel> Types = new()
    {
        [      0] = M(Family.Sp1, "SP1"),
        [  10007] = M(Family.Sp2, "NEO", "Ankuoo"),
        [  10009] = M(Family.Sp2, "SP2-compatible", "Honeywell"),
        [  10010] = M(Family.Sp2, "SP2-compatible", "Honeywell"),
        [  10016] = M(Family.Sp2, "SP mini"),
        [  10024] = M(Family.Sp2, "SP2-compatible", "URANT"),
        [  10046] = M(Family.Sp2, "SP mini"),
        [  30000] = M(Family.Sp2, "SP2", "Broadlink (OEM)"),
        [  30009] = M(Family.Sp2, "SP2-IL", "Broadlink (OEM)"),
        [  30014] = M(Family.Sp2, "SP mini 3"),
        [  30016] = M(Family.Sp2, "MP2"),
        [  30020] = M(Family.Sp2, "SP2-CL"),
        [  30022] = M(Family.Sp2, "SP2-UK/BR/IN", "Broadlink (OEM)"),
        [  30023] = M(Family.Sp2, "SC1"),
        [  31000] = M(Family.Sp2, "SP2", "Broadlink (OEM)"),
        [  31001] = M(Family.Sp2, "SP2-compatible", "Honeywell"),
        [  31002] = M(Family.Sp2, "SP2-compatible", "Honeywell"),
        [  32013] = M(Family.Sp2, "SP mini 3", "Broadlink (OEM)"),
        [  10001] = M(Family.Sp2s, "SP2"),
        [  10006] = M(Family.Sp2s, "NEO PRO", "Ankuoo"),
        [  10013] = M(Family.Sp2s, "Ego", "Efergy"),
        [  10038] = M(Family.Sp2s, "SP mini+"),
        [  10035] = M(Family.Sp3, "SP3"),
        [  32000] = M(Family.Sp3, "SP3-EU", "Broadlink (OEM)"),
        [  38009] = M(Family.Sp3s, "SP3S-US"),
        [  38010] = M(Family.Sp3s, "SP3S-EU"),
        [  30056] = M(Family.Sp4, "SP4L-CN"),
        [  30060] = M(Family.Sp4, "SP4M"),
        [  30063] = M(Family.Sp4, "MCB1"),
        [  30073] = M(Family.Sp4, "SP4L-EU"),
        [  30075] = M(Family.Sp4, "SP4L-AU"),
        [  30083] = M(Family.Sp4, "SP mini 3"),
        [  30087] = M(Family.Sp4, "SP4L-UK"),
        [  32017] = M(Family.Sp4, "SP mini 3"),
        [  42345] = M(Family.Sp4, "SP4L-UK"),
        [  42346] = M(Family.Sp4, "MCB1"),
        [  42347] = M(Family.Sp4, "SCB1E"),
        [  42348] = M(Family.Sp4, "SP4L-EU"),
        [  42377] = M(Family.Sp4, "SP4L-UK"),
        [  42451] = M(Family.Sp4, "SP4L-EU"),
        [  20757] = M(Family.Sp4b, "SCB1E"),
        [  20962] = M(Family.Sp4b, "AHC/U-01", "BG Electrical"),
        [  24849] = M(Family.Sp4b, "MCB1"),
        [  24851] = M(Family.Sp4b, "SCB1E"),
        [  24971] = M(Family.Sp4b, "SP4L-EU"),
        [  25737] = M(Family.Sp4b, "SP4L-AU"),
        [  25739] = M(Family.Sp4b, "SP4M-US"),
        [  25740] = M(Family.Sp4b, "SP4L-US"),
        [  25748] = M(Family.Sp4b, "SCB2"),
        [  10039] = M(Family.Rm, "RM mini 3"),
        [  10127] = M(Family.Rm, "RM mini"),
        [  10178] = M(Family.Rm, "RM mini 3"),
        [  10183] = M(Family.Rm, "RM mini 3"),
        [  10188] = M(Family.Rm, "RM mini 3"),
        [  10189] = M(Family.Rm, "RM mini 3"),
        [  10192] = M(Family.Rm, "RM mini 3"),
        [  10193] = M(Family.Rm, "RM mini 3"),
        [  10195] = M(Family.Rm, "RM mini 3"),
        [  10204] = M(Family.Rm, "RM mini 3"),
        [  10206] = M(Family.Rm, "RM mini 3"),
        [  10002] = M(Family.Rm, "RM pro/pro+"),
        [  10026] = M(Family.Rm, "RM pro"),
        [  10045] = M(Family.Rm, "RM pro"),
        [  10108] = M(Family.Rm, "RM home"),
        [  10115] = M(Family.Rm, "RM home"),
        [  10119] = M(Family.Rm, "RM pro"),
        [  10123] = M(Family.Rm, "RM plus"),
        [  10135] = M(Family.Rm, "RM pro+"),
        [  10141] = M(Family.Rm, "RM pro+"),
        [  10145] = M(Family.Rm, "RM plus"),
        [  10150] = M(Family.Rm, "RM plus"),
        [  10153] = M(Family.Rm, "RM pro+"),
        [  10179] = M(Family.Rm, "RM pro+"),
        [  24374] = M(Family.Rm4, "RM mini 3"),
        [  25863] = M(Family.Rm4, "RM mini 3"),
        [  25864] = M(Family.Rm4, "RM mini 3"),
        [  20954] = M(Family.Rm4, "RM4 mini"),
        [  21001] = M(Family.Rm4, "RM4 TV mate"),
        [  21004] = M(Family.Rm4, "RM4 mini"),
        [  21005] = M(Family.Rm4, "RM4C mini"),
        [  21009] = M(Family.Rm4, "RM4C mate"),
        [  21010] = M(Family.Rm4, "RM4 TV mate"),
        [  21014] = M(Family.Rm4, "RM4 mini"),
        [  21020] = M(Family.Rm4, "RM4 mini"),
        [  24688] = M(Family.Rm4, "RM4C mini"),
        [  24846] = M(Family.Rm4, "RM4 mini"),
        [  24847] = M(Family.Rm4, "RM4C mini"),
        [  25276] = M(Family.Rm4, "RM4 mini"),
        [  25278] = M(Family.Rm4, "RM4C mini"),
        [  25444] = M(Family.Rm4, "RM4S"),
        [  25741] = M(Family.Rm4, "RM4 mini"),
        [  25913] = M(Family.Rm4, "RM4C mini"),
        [  25914] = M(Family.Rm4, "RM4 mini"),
        [  21003] = M(Family.Rm4, "RM4 pro"),
        [  21011] = M(Family.Rm4, "RM4 pro"),
        [  21016] = M(Family.Rm4, "RM4C pro"),
        [  24614] = M(Family.Rm4, "RM4 pro"),
        [  24964] = M(Family.Rm4, "RM4C pro"),
        [  24994] = M(Family.Rm4, "RM4 pro"),
        [  25755] = M(Family.Rm4, "RM4 pro"),
        [  25916] = M(Family.Rm4, "RM4 pro"),
        [  10004] = M(Family.A1, "e-Sensor"),
        [  20149] = M(Family.Mp1, "MP1-1K4S"),
        [  20215] = M(Family.Mp1, "MP1-1K4S", "Broadlink (OEM)"),
        [  20251] = M(Family.Mp1, "MP1-1K3S2U", "Broadlink (OEM)"),
        [  20325] = M(Family.Mp1, "MP1-1K3S2U"),
        [  20547] = M(Family.Other, "SB800TD", "Broadlink (OEM)"),
        [  20558] = M(Family.Other, "LB1"),
        [  24686] = M(Family.Other, "SB500TD", "Broadlink (OEM)"),
        [  24775] = M(Family.Other, "LB1"),
        [  24776] = M(Family.Other, "LB1"),
        [  24850] = M(Family.Other, "LB1"),
        [  25675] = M(Family.Other, "LB1"),
        [  25676] = M(Family.Other, "LB27 R1"),
        [  25678] = M(Family.Other, "LB26 R1"),
        [  42228] = M(Family.Other, "LB27 R1"),
        [  42487] = M(Family.Other, "LB27 R1"),
        [  10018] = M(Family.Other, "S2KIT"),
        [  42396] = M(Family.Other, "S3"),
        [  42573] = M(Family.Other, "S3"),
        [  20141] = M(Family.Other, "HY02/HY03", "Hysen"),
        [  20045] = M(Family.Other, "DT360E-45/20", "Dooya"),
        [  20963] = M(Family.Other, "BG800/BG900", "BG Electrical"),
    };

    /// <summary>
    /// The fallback record is built on every call, even when the id is found, because the argument
    /// is evaluated before the lookup. Unknown ids never throw; for example, an unlisted id yields
    /// Family.Unknown, Sockets 0, Kind "other", and Rf false since it is not a remote.
    /// </summary>
    public static DeviceModel Of(int type) =>
        Types.GetValueOrDefault(type, new DeviceModel(Family.Unknown, "Broadlink device", "Broadlink"));
}

/// <summary>
/// Lets callers tell errors raised by this library apart from general exceptions, with an optional
/// numeric code alongside the message.
/// </summary>
public sealed class BroadlinkException : Exception
{
    /// <summary>
    /// The code defaults to 0 when the caller supplies none, so 0 cannot distinguish "no code
    /// given" from an explicit zero.
    /// </summary>
    public BroadlinkException(string message, int code = 0) : base(message) => Code = code;
    public int Code { get; }
}
