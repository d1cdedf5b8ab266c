# Part of the start command, not a stand-in. Runs the given command and adopts the processes that
# it leaves behind (Setup and the self-update restart the launcher and exit at once), so that the
# caller waits until the last of them ends; prints nothing and exits with the last one's code.
import ctypes, os, subprocess, sys

ctypes.CDLL(None).prctl(36, 1)  # PR_SET_CHILD_SUBREAPER: orphans are re-parented to this process
code = subprocess.call(sys.argv[1:])
while True:
    try:
        pid, status = os.wait()
    except ChildProcessError:
        break
    code = os.waitstatus_to_exitcode(status)
sys.exit(code)
