/*
 * Decides whether the current local time falls in an allowed weekly slot. A non-empty account
 * schedule replaces the global schedule entirely. The global schedule applies only when it is
 * enabled and non-empty, and when neither schedule applies, access is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class ScheduleService
{
    private readonly ProxySettings _settings;

    public ScheduleService(ProxySettings settings) => _settings = settings;

    public (bool Ok, string? Reason) Check(ProxyAccount? account)
    {
        var now = DateTime.Now;

        var accountSchedule = account?.AllowedSchedule;
        if (accountSchedule != null && accountSchedule.Count > 0)
        {
            if (!IsInSlots(now, accountSchedule))
                return (false, "Hesap zaman çizelgesi dışında");
            return (true, null);
        }

        if (_settings.Schedule.Enabled && _settings.Schedule.GlobalSchedule.Count > 0)
        {
            if (!IsInSlots(now, _settings.Schedule.GlobalSchedule))
                return (false, "Genel zaman çizelgesi dışında");
        }
        return (true, null);
    }

    /// <summary>
    /// Slots match by weekday and by minute, inclusive at both ends: 09:00-17:30 is minutes 540 to
    /// 1050, so 17:30 matches and 17:31 does not. A slot that ends before it starts matches
    /// nothing.
    /// </summary>
    private static bool IsInSlots(DateTime now, List<TimeSlot> slots)
    {
        var day = now.DayOfWeek;
        int nowMin = now.Hour * 60 + now.Minute;
        foreach (var s in slots.Where(x => x.Day == day))
        {
            int start = s.StartHour * 60 + s.StartMinute;
            int end = s.EndHour * 60 + s.EndMinute;
            if (nowMin >= start && nowMin <= end)
                return true;
        }
        return false;
    }
}
