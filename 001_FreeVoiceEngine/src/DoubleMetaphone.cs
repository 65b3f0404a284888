/*
 * Builds the primary Double Metaphone key of a word, a phonetic code under which spellings that
 * sound alike share letters. Primary uppercases the input and gives it to a Coder, which walks a
 * padded copy of the word from its first letter to its last. For each letter, a handler looks at
 * the neighbouring letters and returns the code to append and how many letters it consumed, so one
 * handler can absorb a digraph such as PH or TH. The cursor only moves forward, so each Coder is
 * used for one word.
 */
namespace FreeVoice.Engine;
/// <summary>
/// The result is not truncated. Worked example: SMITH gives S, then M, nothing for I, and 0 for TH,
/// so the key is SM0.
/// </summary>
public static class DoubleMetaphone{public static string Primary(string input)=>new Coder(input.ToUpperInvariant()).Run();private sealed class Coder{
 private readonly string buffer;
 private readonly int s,e;
 /// <summary>
 /// Set when the word contains W, K or CZ; the GN, GLI, J and final-R rules choose a different code
 /// when it is true.
 /// </summary>
 private readonly bool slavo;
 private int position;
 /// <summary>
 /// Two leading and six trailing dashes let handlers look back and ahead without range checks, and
 /// s and e mark the first and last real letters. For SMITH the buffer is --SMITH------, s is 2 and
 /// e is 6. Because the padding is dashes, a test for a space matches only a space inside the
 /// input.
 /// </summary>
 public Coder(string upper){buffer="--"+upper+"------";s=2;e=upper.Length+1;slavo=upper.Contains('W')||upper.Contains('K')||upper.Contains("CZ")||upper.Contains("WITZ");position=2;}
 /// <summary>
 /// An index below zero counts from the end of the buffer, and an index still out of range yields a
 /// NUL string, so callers can compare letters without bounds checks.
 /// </summary>
 private string Ch(int i){if(i<0)i+=buffer.Length;return i<0||i>=buffer.Length?"\0":buffer[i].ToString();}
 /// <summary>
 /// A half-open slice: negative ends count from the end, both ends are clamped into the buffer, and
 /// an empty or reversed range gives an empty string.
 /// </summary>
 private string Sub(int a,int b){int n=buffer.Length;a=Math.Clamp(a<0?a+n:a,0,n);b=Math.Clamp(b<0?b+n:b,0,n);return a>=b?"":buffer.Substring(a,b-a);}
 private bool Vowel(int i)=>In(Ch(i),"A","E","I","O","U","Y");
 private static bool In(string a,params string[] b)=>Array.IndexOf(b,a)>=0;
 /// <summary>
 /// An initial silent-letter pair skips its first letter, and an initial X codes as S. Letters with
 /// no handler append nothing and advance one. Only a vowel at the first letter codes, as A.
 /// </summary>
 public string Run(){string p="";if(In(Sub(s,s+2),"GN","KN","PN","WR","PS"))position++;if(Ch(s)=="X"){p="S";position++;}while(position<=e){string c=Ch(position);(string Alt,int Adv) r=Vowel(position)?(position==s?"A":null,1):c switch{"B"=>("P",Ch(position+1)=="B"?2:1),"C"=>C(),"D"=>D(),"F"=>("F",Ch(position+1)=="F"?2:1),"G"=>G(),"H"=>H(),"J"=>J(),"K"=>("K",Ch(position+1)=="K"?2:1),"L"=>("L",Ch(position+1)=="L"?2:1),"M"=>M(),"N"=>("N",Ch(position+1)=="N"?2:1),"P"=>P(),"Q"=>("K",Ch(position+1)=="Q"?2:1),"R"=>R(),"S"=>S(),"T"=>T(),"V"=>("F",Ch(position+1)=="V"?2:1),"W"=>W(),"X"=>X(),"Z"=>(Ch(position+1)=="H"?"J":"S",In(Ch(position+1),"Z","H")?2:1),_=>(null,1)};p+=r.Alt;position+=r.Adv;}return p;}
 /// <summary>
 /// Rules are tried from the most specific to the least, and the first match wins. Worked example,
 /// ACCEPT: the C at s+1 follows an initial A and is followed by CE, so the CC branch returns KS
 /// and consumes CCE; P and T follow, giving AKSPT. A lone C before I, E or Y gives S. Otherwise C
 /// gives K, and it absorbs a following C, K or Q unless that letter starts CE or CI.
 /// </summary>
 private (string,int) C(){int x=position;if(x>s+1&&!Vowel(x-2)&&Sub(x-1,x+2)=="ACH"&&Ch(x+2)!="I"&&(Ch(x+2)!="E"||In(Sub(x-2,x+4),"BACHER","MACHER")))return("K",2);if(x==s&&Sub(s,s+6)=="CAESAR")return("S",2);if(Sub(x,x+4)=="CHIA")return("K",2);if(Sub(x,x+2)=="CH"){if(x>s&&Sub(x,x+4)=="CHAE")return("K",2);if(x==s&&(In(Sub(x+1,x+6),"HARAC","HARIS")||In(Sub(x+1,x+4),"HOR","HYM","HIA","HEM"))&&Sub(s,s+5)!="CHORE")return("K",2);if(In(Sub(s,s+4),"VAN ","VON ")||Sub(s,s+3)=="SCH"||In(Sub(x-2,x+4),"ORCHES","ARCHIT","ORCHID")||In(Ch(x+2),"T","S")||((In(Ch(x-1),"A","O","U","E")||x==s)&&In(Ch(x+2),"L","R","N","M","B","H","F","V","W")))return("K",2);return x>s?Sub(s,s+2)=="MC"?("K",2):("X",2):("X",2);}if(Sub(x,x+2)=="CZ"&&Sub(x-2,x+2)!="WICZ")return("S",2);if(Sub(x+1,x+4)=="CIA")return("X",3);if(Sub(x,x+2)=="CC"&&!(x==s+1&&Ch(s)=="M")){if(In(Ch(x+2),"I","E","H")&&Sub(x+2,x+4)!="HU"){return x==s+1&&Ch(s)=="A"||In(Sub(x-1,x+4),"UCCEE","UCCES")?("KS",3):("X",3);}return("K",2);}if(In(Sub(x,x+2),"CK","CG","CQ"))return("K",2);if(In(Sub(x,x+2),"CI","CE","CY"))return("S",2);if(In(Sub(x+1,x+3)," C"," Q"," G"))return("K",3);return In(Ch(x+1),"C","K","Q")&&!In(Sub(x+1,x+3),"CE","CI")?("K",2):("K",1);}
 /// <summary>
 /// DGE, DGI and DGY give J and consume all three letters; any other DG gives TK and consumes D and
 /// G.
 /// </summary>
 private (string,int) D(){int x=position;if(Sub(x,x+2)=="DG")return In(Ch(x+2),"I","E","Y")?("J",3):("TK",2);return In(Sub(x,x+2),"DT","DD")?("T",2):("T",1);} 
 /// <summary>
 /// GH after I codes nothing and consumes both letters.
 /// </summary>
 private (string,int) G(){int x=position;if(Ch(x+1)=="H"){if(x>s&&!Vowel(x-1))return("K",2);if(x==s)return(Ch(x+2)=="I"?"J":"K",2);if((x>s+1&&In(Ch(x-2),"B","H","D"))||(x>s+2&&In(Ch(x-3),"B","H","D"))||(x>s+3&&In(Ch(x-4),"B","H")))return(null,2);if(x>s+2&&Ch(x-1)=="U"&&In(Ch(x-3),"C","G","L","R","T"))return("F",2);return x>s&&Ch(x-1)!="I"?("K",2):(null,2);}if(Ch(x+1)=="N"){if(x==s+1&&Vowel(s)&&!slavo)return("KN",2);return Sub(x+2,x+4)!="EY"&&Ch(x+1)!="Y"&&!slavo?("N",2):("KN",2);}if(Sub(x+1,x+3)=="LI"&&!slavo)return("KL",2);if(x==s&&(Ch(x+1)=="Y"||In(Sub(x+1,x+3),"ES","EP","EB","EL","EY","IB","IL","IN","IE","EI","ER")))return("K",2);if((Sub(x+1,x+3)=="ER"||Ch(x+1)=="Y")&&!In(Sub(s,s+6),"DANGER","RANGER","MANGER")&&!In(Ch(x-1),"E","I")&&!In(Sub(x-1,x+2),"RGY","OGY"))return("K",2);if(In(Ch(x+1),"E","I","Y")||In(Sub(x-1,x+3),"AGGI","OGGI"))return(In(Sub(s,s+4),"VON ","VAN ")||Sub(s,s+3)=="SCH"||Sub(x+1,x+3)=="ET")?("K",2):("J",2);return Ch(x+1)=="G"?("K",2):("K",1);}
 /// <summary>
 /// Moving two places also skips the following vowel, which would code nothing anyway because it is
 /// not the first letter.
 /// </summary>
 private (string,int) H(){return (position==s||Vowel(position-1))&&Vowel(position+1)?("H",2):(null,1);}
 /// <summary>
 /// The H reading applies only when the input begins with SAN and a space, or when a word-initial
 /// JOSE is followed by a real space. Otherwise the J is kept in three cases: at the start, between
 /// a vowel and A or O in a word without the slavo mark, and at the end. It is dropped before the
 /// listed consonants or after S, K or L.
 /// </summary>
 private (string,int) J(){int x=position;string p=Sub(x,x+4)=="JOSE"||Sub(s,s+4)=="SAN "?(x==s&&Ch(x+4)==" "||Sub(s,s+4)=="SAN "?"H":"J"):x==s&&Sub(x,x+4)!="JOSE"?"J":Vowel(x-1)&&!slavo&&In(Ch(x+1),"A","O")?"J":x==e?"J":!In(Ch(x+1),"L","T","K","S","N","M","B","Z")&&!In(Ch(x-1),"S","K","L")?"J":null;return(p,Ch(x+1)=="J"?2:1);}
 /// <summary>
 /// In UMB at the end of the word or before ER, the B is consumed together with the M and is not
 /// coded.
 /// </summary>
 private (string,int) M(){int x=position;return("M",Sub(x-1,x+2)=="UMB"&&(x+1==e||Sub(x+2,x+4)=="ER")||Ch(x+1)=="M"?2:1);}
 private (string,int) P(){return Ch(position+1)=="H"?("F",2):("P",In(Ch(position+1),"P","B")?2:1);}
 /// <summary>
 /// A final R after IE is dropped by appending an empty string, unless slavo is set or ME or MA
 /// comes before the IE.
 /// </summary>
 private (string,int) R(){int x=position;return(x==e&&!slavo&&Sub(x-2,x)=="IE"&&!In(Sub(x-4,x-2),"ME","MA")?"":"R",Ch(x+1)=="R"?2:1);}
 /// <summary>
 /// In SCH, the next two letters decide the code: SCHER and SCHEN give X, the other listed pairs
 /// give SK, and anything else gives X. A final S after AI or OI codes nothing.
 /// </summary>
 private (string,int) S(){int x=position;if(In(Sub(x-1,x+2),"ISL","YSL"))return(null,1);if(x==s&&Sub(s,s+5)=="SUGAR")return("X",1);if(Sub(x,x+2)=="SH")return(In(Sub(x+1,x+5),"HEIM","HOEK","HOLM","HOLZ")?"S":"X",2);if(In(Sub(x,x+3),"SIO","SIA")||Sub(x,x+4)=="SIAN")return("S",3);if((x==s&&In(Ch(x+1),"M","N","L","W"))||Ch(x+1)=="Z")return("S",Ch(x+1)=="Z"?2:1);if(Sub(x,x+2)=="SC"){if(Ch(x+2)=="H")return In(Sub(x+3,x+5),"OO","ER","EN","UY","ED","EM")?(In(Sub(x+3,x+5),"ER","EN")?"X":"SK",3):("X",3);if(In(Ch(x+2),"I","E","Y"))return("S",3);return("SK",3);}if(x==e&&In(Sub(x-2,x),"AI","OI"))return("",1);return("S",In(Ch(x+1),"S","Z")?2:1);}
 /// <summary>
 /// TH, and the first T of TTH, give 0. They give T instead before OM or AM, or when the word
 /// starts with VON, VAN or SCH.
 /// </summary>
 private (string,int) T(){int x=position;if(Sub(x,x+4)=="TION"||In(Sub(x,x+3),"TIA","TCH"))return("X",3);if(Sub(x,x+2)=="TH"||Sub(x,x+3)=="TTH"){if(In(Sub(x+2,x+4),"OM","AM")||In(Sub(s,s+4),"VON ","VAN ")||Sub(s,s+3)=="SCH")return("T",2);return("0",2);}return("T",In(Ch(x+1),"T","D")?2:1);}
 /// <summary>
 /// An initial W before a vowel or H gives A but moves on only one letter, so the H is handled by
 /// its own handler. WICZ and WITZ give TS and consume four letters.
 /// </summary>
 private (string,int) W(){int x=position;if(Sub(x,x+2)=="WR")return("R",2);if(x==s&&(Vowel(x+1)||Sub(x,x+2)=="WH"))return("A",1);if((x==e&&Vowel(x-1))||In(Sub(x-1,x+4),"EWSKI","EWSKY","OWSKI","OWSKY")||Sub(s,s+3)=="SCH")return("",1);if(In(Sub(x,x+4),"WICZ","WITZ"))return("TS",4);return(null,1);}
 /// <summary>
 /// A final X after IAU, EAU, AU or OU codes nothing; every other X gives KS and absorbs a
 /// following C or X.
 /// </summary>
 private (string,int) X(){int x=position;return(x==e&&(In(Sub(x-3,x),"IAU","EAU")||In(Sub(x-2,x),"AU","OU"))?null:"KS",In(Ch(x+1),"C","X")?2:1);}
}}
