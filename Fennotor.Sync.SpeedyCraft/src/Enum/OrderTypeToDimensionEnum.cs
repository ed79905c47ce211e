/*
 * Enumerates dimension numbers 3 to 10, each equal to its value, with None as zero.
 */
using System;

namespace Fennotor.Sync.SpeedyCraft.Enum
{
  public enum OrderTypeToDimensionEnum
  {
    None = 0,
    Dim3 = 3,
    Dim4 = 4,
    Dim5 = 5,
    Dim6 = 6,
    Dim7 = 7,
    Dim8 = 8,
    Dim9 = 9,
    Dim10 = 10
  }
}
