/*
 * Declares the byte-stream link contract, a progress callback taking done and total counts, and
 * enumerations naming chip families and memory kinds.
 */
using System;

namespace SmartClone.Protocol;

public interface ILink : IDisposable
{
    int Available { get; }
    void Discard();
    void Write(byte[] b, int off, int n);
    int Read(byte[] b, int off, int n, int timeoutMs);
}

public delegate void ProgressFn(long done, long total);

public enum Chip { Unknown, MStar, Mtk, Amlogic, Realtek, Hisi, Broadcom, Generic }
public enum ChipType { Flash, Eeprom }
