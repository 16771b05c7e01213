// Stand-in for the FactoryOS Node server, which is not in this repository. It does only what the
// service host uses: it names the FOS_ variables it received, writes one line to each stream and,
// with FOS_STDIN_CONTROL=1, exits with code 0 on a "stop" line on its standard input.
import { createInterface } from "node:readline";

const received = Object.keys(process.env).filter((name) => name.startsWith("FOS_")).sort();
console.log("Server stand-in started. Environment: " + received.map((name) => name + "=" + process.env[name]).join(" "));
console.error("Server stand-in error stream open.");

if (process.env.FOS_STDIN_CONTROL === "1") {
  createInterface({ input: process.stdin }).on("line", (line) => {
    if (line.trim() === "stop") {
      console.log("Server stand-in stopping on request.");
      process.exit(0);
    }
  });
}
