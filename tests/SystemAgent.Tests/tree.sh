#!/bin/sh
# Test data: a child of the agent that starts a child of its own and waits for it.
sleep 300 &
wait
