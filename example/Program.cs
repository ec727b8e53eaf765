/*
 * Runs the licensing flow once on the local machine: the first command-line argument, if any, goes
 * to MachineCode.Collect as the cached code. A fresh SM2 pair then signs a twelve-month licence
 * for that code, and the serialized text is verified. The issued fields, together with the SM3
 * hash of the payload, are then written to the ledger, which is exported as CSV.
 */
using System;
using Melritia.Infrastructure.Licensing;

// 示例：离线生成台签发授权 → 客户端验签 → 写入台账。
var mc = MachineCode.Collect(args.Length > 0 ? args[0] : null);
Console.WriteLine($"机器码：{mc.Code}（Degraded={mc.Degraded}）");

var keys = Sm2.GenerateKeyPair();
var notBefore = DateTimeOffset.Now;
var (env, info) = LicenseSigner.Sign(keys.PrivateHex, new SignRequest
{
    MachineCode = mc.Code,
    Customer = "示例客户",
    Serial = "202612130000000001",
    NotBefore = notBefore,
    ExpireAt = LicenseSigner.ExpireByMonths(notBefore, 12),
    PeriodText = LicenseSigner.PeriodText(12),
});
var lic = LicenseSigner.Serialize(env);
Console.WriteLine(lic);

// 新生成的密钥不是内置 LIC-2026 公钥，故验签结果为 SIGNATURE_INVALID。
var result = LicenseVerifier.Verify(lic, mc.Code);
Console.WriteLine($"验签：Ok={result.Ok} Reason={result.Reason}");

// The parameterless ledger opens its default database file, whose path is printed with the row
// count.
var ledger = new LicenseLedger();
ledger.Add(new LicenseRecord
{
    Serial = info.Serial,
    MachineCode = info.MachineCode,
    Customer = info.Customer,
    Kid = env.Kid,
    NotBefore = info.NotBefore,
    ExpireAt = info.ExpireAt,
    PeriodText = info.PeriodText,
    IssuedAt = info.IssuedAt,
    Seats = info.Seats,
    PayloadHash = LicenseVerifier.PayloadHash(lic),
});
Console.WriteLine($"台账记录数：{ledger.Count()}（{ledger.DbPath}）");
Console.Write(ledger.ExportCsv());
