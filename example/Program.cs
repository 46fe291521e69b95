using System;
using Proxy.Mono.Utility.PrxCom;

// 003: a record of fields, an HRESULT's message, a hidden secret.
var fields = new Record();
fields.AddField(1, "hello");
fields.AddField(2, 42);
fields.GetField(2, out int number);
Console.WriteLine($"003 record: {fields.GetNumFields()} fields, {fields.Data.Length} bytes, field 2 = {number}");
Console.WriteLine($"003 0x80070005: {HRESULT.GetProxyErrorString(unchecked((int)0x80070005))} FAILED = {HRESULT.FAILED(unchecked((int)0x80070005))}");
Console.WriteLine($"003 hidden secret: {Misc.HideSecret("password")}");
