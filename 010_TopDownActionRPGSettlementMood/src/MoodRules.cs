/*
 * Keeps each resident's mood as a 0 to 100 value that decays exponentially toward an equilibrium,
 * and stores it only as of lastSettledMinute. Predict projects it forward without changing state,
 * while Advance, Work and Event move the settled point. Work weights minutes by the efficiency of
 * the mood band, splitting time at band crossings and at the overtime limit. Normalize repairs
 * loaded state and restores the lists that the other methods use.
 */
using System;
using System.Linq;
namespace TopDownActionRPG.Settlement.Mood{
public static class MoodRules{
 static double Clamp(double value,double low,double high)=>Math.Max(low,Math.Min(high,value));
 /// <summary>
 /// Boundaries: 20 is Low, 40 and 60 are both Normal, and 80 is Excellent.
 /// </summary>
 public static MoodBand Band(double value)=>value<20?MoodBand.Miserable:value<40?MoodBand.Low:value<=60?MoodBand.Normal:value<80?MoodBand.Good:MoodBand.Excellent;
 public static double Efficiency(double value,MoodSettings s)=>Band(value) switch{MoodBand.Miserable=>s.miserableEfficiency,MoodBand.Low=>s.lowEfficiency,MoodBand.Good=>s.goodEfficiency,MoodBand.Excellent=>s.excellentEfficiency,_=>s.normalEfficiency};
 public static double Baseline(MoodSettings s)=>Clamp(s.baseline,45,55);
 /// <summary>
 /// Unclothed counts only when Cold is absent. With defaults, Hungry|Cold|Unclothed gives -4 + -3 =
 /// -7 per hour.
 /// </summary>
 public static double ConditionRate(MoodCondition c,MoodSettings s)=>(c.HasFlag(MoodCondition.Hungry)?s.hungryPerHour:0)+(c.HasFlag(MoodCondition.Thirsty)?s.thirstyPerHour:0)+(c.HasFlag(MoodCondition.Cold)?s.coldPerHour:0)+(c.HasFlag(MoodCondition.Homeless)?s.homelessPerHour:0)+(c.HasFlag(MoodCondition.Unclothed)&&!c.HasFlag(MoodCondition.Cold)?s.unclothedPerHour:0)+(c.HasFlag(MoodCondition.MissingComfort)?s.missingComfortPerHour:0);
 public static double WorkRate(MoodWork kind,MoodSettings s)=>kind switch{MoodWork.Heavy=>s.heavyWorkPerHour,MoodWork.Domestic=>s.domesticWorkPerHour,MoodWork.Carrying=>s.carryPerHour,_=>s.workPerHour};
 /// <summary>
 /// The half-life is floored at 0.1 hours so that a zero setting cannot divide by zero. The default
 /// of 6 hours gives k = ln2/360 ≈ 0.001925 per minute.
 /// </summary>
 static double DecayRatePerMinute(MoodSettings s)=>Math.Log(2)/Math.Max(.1,s.halfLifeHours)/60;
 /// <summary>
 /// This is the closed-form solution of dv/dt = rate - k(v - baseline). With defaults and a rate of
 /// -3, equilibrium ≈ 50 - 0.05/0.001925 ≈ 24.0, so a value of 50 falls to about 37.0 after 360
 /// minutes.
 /// </summary>
 static double Evolve(double value,double minutes,double hourlyRate,MoodSettings s){double k=DecayRatePerMinute(s),equilibrium=Baseline(s)+hourlyRate/60/k;return Clamp(equilibrium+(value-equilibrium)*Math.Exp(-k*Math.Max(0,minutes)),0,100);}
 public static double Predict(ResidentMoodState p,double minute,MoodSettings s)=>Evolve(p.value,Math.Max(0,minute-p.lastSettledMinute),p.conditionRate+(p.activity==MoodActivity.Resting?s.restPerHour:0),s);
 /// <summary>
 /// Minutes spent sleeping or resting add to workSinceRest. Once 30 have accumulated, the
 /// continuous-work count that Work uses for overtime resets.
 /// </summary>
 public static void Advance(ResidentMoodState p,double minute,MoodSettings s){if(!double.IsFinite(minute)||minute<=p.lastSettledMinute)return;double elapsed=minute-p.lastSettledMinute;p.value=Predict(p,minute,s);if(p.activity==MoodActivity.Sleeping)p.observedSleepMinutes+=elapsed;if(p.activity is MoodActivity.Resting or MoodActivity.Sleeping){p.workSinceRest+=elapsed;if(p.workSinceRest>=30)p.continuousWorkMinutes=0;}p.lastSettledMinute=minute;}
 /// <summary>
 /// Returns efficiency-weighted minutes and writes the end value back through value. The curve
 /// crosses each level at most once, so the cuts (start, up to six crossings, end) fit the eight
 /// slots. Each piece takes the efficiency at its midpoint.
 /// </summary>
 static double Integrate(ref double value,double minutes,double rate,MoodSettings s){if(minutes<=0)return 0;double k=DecayRatePerMinute(s),equilibrium=Baseline(s)+rate/60/k,m=value;var points=new[]{0.0,20,40,60,80,100};var times=new double[8];int n=1;times[0]=0;foreach(double goal in points){if(Math.Abs(m-equilibrium)<1e-10)break;double raw=(goal-equilibrium)/(m-equilibrium);if(raw>0&&raw<1){double t=-Math.Log(raw)/k;if(t>1e-8&&t<minutes-1e-8)times[n++]=t;}}times[n++]=minutes;Array.Sort(times,0,n);double total=0;for(int i=1;i<n;i++)total+=(times[i]-times[i-1])*Efficiency(Evolve(m,(times[i]+times[i-1])*.5,rate,s),s);value=Evolve(m,minutes,rate,s);return total;}
 /// <summary>
 /// The first 360 minus continuousWorkMinutes minutes use the plain rate, and the rest add
 /// overtimePerHour. With 300 minutes already worked and 120 more, 60 are regular and 60 are
 /// overtime. With commit false nothing is stored.
 /// </summary>
 public static double Work(ResidentMoodState p,double endMinute,double minutes,MoodWork kind,MoodSettings s,bool commit){if(!double.IsFinite(minutes)||!double.IsFinite(endMinute)||minutes<=0)return 0;double start=Math.Max(p.lastSettledMinute,endMinute-minutes);if(endMinute<=start)return 0;double value=Predict(p,start,s),duration=endMinute-start;double regular=Math.Min(duration,Math.Max(0,360-p.continuousWorkMinutes));double rate=p.conditionRate+WorkRate(kind,s);double total=Integrate(ref value,regular,rate,s)+Integrate(ref value,duration-regular,rate+s.overtimePerHour,s);if(commit){p.value=value;p.lastSettledMinute=endMinute;p.workObservedMinutes+=duration;p.continuousWorkMinutes+=duration;p.workSinceRest=0;}return total;}
 /// <summary>
 /// Receipts reject repeated ids for 2880 minutes. The small tolerance lets an event at the settled
 /// minute pass. History keeps the newest historyLimit entries, and at least one.
 /// </summary>
 public static bool Event(ResidentMoodState p,MoodEventKind kind,string id,double minute,double delta,int level,string context,MoodSettings s){if(string.IsNullOrWhiteSpace(id)||!double.IsFinite(minute)||!double.IsFinite(delta)||minute<p.lastSettledMinute-.00001||p.receipts.Any(r=>r.id==id))return false;Advance(p,minute,s);p.value=Clamp(p.value+delta,0,100);p.receipts.Add(new MoodReceipt{id=id,minute=minute});p.receipts.RemoveAll(r=>r.minute<minute-2880);p.events.Add(new MoodEventRecord{id=id,minute=minute,delta=delta,kind=kind,level=level,context=context});while(p.events.Count>Math.Max(1,s.historyLimit))p.events.RemoveAt(0);return true;}
 /// <summary>
 /// Level is clamped to 1..4, and higher levels shrink the reward. Quality outside 0..3 yields 0.
 /// </summary>
 public static double MealDelta(int quality,int level)=>Math.Max(1,Math.Min(4,level))switch{1=>quality switch{0=>8,1=>12,2=>20,3=>25,_=>0},2=>quality switch{0=>3,1=>10,2=>16,3=>22,_=>0},3=>quality switch{0=>-8,1=>3,2=>10,3=>18,_=>0},_=>quality switch{0=>-12,1=>-5,2=>5,3=>15,_=>0}};
 /// <summary>
 /// Returns 1, 0 or -1. In the Normal band a roll of 0.5 lies between 0.35 and 0.75, which gives 0.
 /// </summary>
 public static int ConversationOutcome(double value,double roll){var band=Band(value);var (happyChance,neutralChance)=band switch{MoodBand.Miserable=>(.1,.2),MoodBand.Low=>(.2,.3),MoodBand.Good=>(.65,.25),MoodBand.Excellent=>(.85,.1),_=>(.35,.4)};return roll<happyChance?1:roll<happyChance+neutralChance?0:-1;}
 /// <summary>
 /// Keeps the first resident for each id, replaces non-finite numbers, and caps settled time at
 /// now.
 /// </summary>
 public static void Normalize(VillageMoodState state,double now,MoodSettings s){state.residents ??=new();state.residents=state.residents.Where(p=>p!=null&&!string.IsNullOrWhiteSpace(p.residentId)).GroupBy(p=>p.residentId).Select(g=>g.First()).ToList();foreach(var p in state.residents){p.value=double.IsFinite(p.value)?Clamp(p.value,0,100):Baseline(s);p.lastSettledMinute=double.IsFinite(p.lastSettledMinute)?Clamp(p.lastSettledMinute,0,Math.Max(0,now)):Math.Max(0,now);p.conditionRate=double.IsFinite(p.conditionRate)?Clamp(p.conditionRate,-30,0):0;p.continuousWorkMinutes=double.IsFinite(p.continuousWorkMinutes)?Math.Max(0,p.continuousWorkMinutes):0;p.workSinceRest=double.IsFinite(p.workSinceRest)?Math.Max(0,p.workSinceRest):0;p.workObservedMinutes=double.IsFinite(p.workObservedMinutes)?Math.Max(0,p.workObservedMinutes):0;p.observedSleepMinutes=double.IsFinite(p.observedSleepMinutes)?Math.Max(0,p.observedSleepMinutes):0;if(!double.IsFinite(p.sleepStartedMinute))p.sleepStartedMinute=-1;if(!double.IsFinite(p.lastConversationMinute))p.lastConversationMinute=-100000;p.events??=new();p.receipts??=new();p.peers??=new();p.achievements??=new();p.events.RemoveAll(e=>e==null||!double.IsFinite(e.delta)||!double.IsFinite(e.minute));while(p.events.Count>Math.Max(1,s.historyLimit))p.events.RemoveAt(0);p.receipts.RemoveAll(e=>e==null||!double.IsFinite(e.minute)||e.minute<now-2880);p.peers.RemoveAll(e=>e==null||string.IsNullOrEmpty(e.residentId)||!double.IsFinite(e.lastMinute));p.nextObservationMinute=now;}}
}
}
