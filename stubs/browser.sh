#!/usr/bin/env bash
# Stand-in for the default web browser: opens the address it is given and follows its redirects,
# as a browser does after the user consents, so the sign-in code reaches the program's listener.
exec curl -sS -L -o /dev/null "$1"
