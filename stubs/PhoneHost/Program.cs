// The stand-in phone's console: launches the app (at a deep link if one is given) and
// reads its user's commands, one a line; questions the app asks take the next line.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PhoneHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var answers = new BlockingCollection<string>();
            Phone phone = null;
            var questions = 0;
            PhoneUser.Answer = (question, choices) =>
            {
                Interlocked.Increment(ref questions);
                phone.IsAsking = true;
                Console.WriteLine("? " + question + (choices.Length > 0 ? " [" + string.Join("/", choices) + "]" : string.Empty));
                var answer = answers.Take();
                phone.IsAsking = false;
                return answer.Length == 0 && choices.Length > 0 ? choices[0] : answer;
            };

            phone = Phone.Launch(typeof(Selrolia.WindowsPhone.App), args.FirstOrDefault());
            Console.Write(phone.Describe());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (phone.IsAsking)
                {
                    var asked = questions;
                    answers.Add(line.Trim());
                    SpinWait.SpinUntil(() => !phone.IsAsking || questions > asked);
                    phone.Settle();
                }
                else if (!phone.Execute(line))
                {
                    return 0;
                }
                if (!phone.IsAsking)
                    Console.Write(phone.Describe());
            }
            phone.Execute("quit");
            return 0;
        }
    }
}
