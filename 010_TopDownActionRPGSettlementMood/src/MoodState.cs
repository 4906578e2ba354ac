/*
 * Holds the serializable tuning values, enums and per-resident state that MoodRules reads and
 * changes. Times are in minutes, and rates are in mood points per hour.
 */
using System;
using System.Collections.Generic;
namespace TopDownActionRPG.Settlement.Mood{
/// <summary>
/// By default mood drifts toward 50 with a six-hour half-life. Efficiencies scale worked minutes by
/// mood band, and the negative per-hour rates pull the equilibrium down.
/// </summary>
[Serializable] public sealed class MoodSettings{public double baseline=50,halfLifeHours=6,miserableEfficiency=.5,lowEfficiency=.9,normalEfficiency=1,goodEfficiency=1.2,excellentEfficiency=1.5,workPerHour=-3,heavyWorkPerHour=-4,domesticWorkPerHour=-2,carryPerHour=-1,overtimePerHour=-2,hungryPerHour=-4,thirstyPerHour=-4,coldPerHour=-3,unclothedPerHour=-1,homelessPerHour=-2,missingComfortPerHour=-1,restPerHour=1.5,sleepReward=10,interruptedSleepPenalty=-8,conversationGood=7,conversationBad=-9,conversationGreat=12,argument=-15;public int historyLimit=32;}
public enum MoodBand{Miserable,Low,Normal,Good,Excellent}
public enum MoodWork{Ordinary,Heavy,Domestic,Carrying,Social,Learning,Spiritual}
public enum MoodActivity{Ordinary,Resting,Sleeping}
public enum MoodEventKind{Meal,Conversation,Sleep,InterruptedSleep,Achievement,Bereavement,NewFamilyMember,Judgment}
/// <summary>
/// These are bit flags, so several conditions combine in one value that ConditionRate sums.
/// </summary>
[Flags] public enum MoodCondition{None=0,Hungry=1,Thirsty=2,Cold=4,Unclothed=8,Homeless=16,MissingComfort=32}
[Serializable] public sealed class MoodEventRecord{public string id,context;public MoodEventKind kind;public double minute,delta;public int level;}
[Serializable] public sealed class MoodReceipt{public string id;public double minute;}
[Serializable] public sealed class MoodPeer{public string residentId;public int day,count;public double lastMinute=-100000;}
/// <summary>
/// value holds only as of lastSettledMinute, so later readings go through Predict. The -1 and
/// -100000 defaults act as sentinels, and Normalize restores them when they are non-finite.
/// </summary>
[Serializable] public sealed class ResidentMoodState{public string residentId;public double value=50,lastSettledMinute,sleepStartedMinute=-1,conditionRate,lastConversationMinute=-100000,continuousWorkMinutes,workSinceRest,workObservedMinutes,nextObservationMinute,observedSleepMinutes;public int lastFoodDay,repeatedFoodDays;public string lastFoodFamily;public MoodActivity activity;public MoodCondition conditions;public List<MoodEventRecord> events=new();public List<MoodReceipt> receipts=new();public List<MoodPeer> peers=new();public List<string> achievements=new();}
[Serializable] public sealed class VillageMoodState{public int version=1;public List<ResidentMoodState> residents=new();public long conversationSequence;}
}
