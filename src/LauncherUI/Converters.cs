/*
 * Binding converters that format values as display text, each returning a fixed message instead of
 * failing when its input is null or empty.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaVo
{
    public static class Converters
    {
        /// <summary>
        /// Converts to local time before formatting as day.month.year hours:minutes.
        /// </summary>
        public static readonly FuncValueConverter<DateTime?, string> LocalTime = new FuncValueConverter<DateTime?, string>(d => 
            d?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Hiç");
            
        public static readonly FuncValueConverter<IEnumerable<string>, string> OtherAccounts = new FuncValueConverter<IEnumerable<string>, string>(list => 
            list != null && list.Any() ? "Bu cihazdaki diğer hesaplar: " + string.Join(", ", list) : "Bu cihazda başka hesap yok");
    }
}
