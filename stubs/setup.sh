#!/usr/bin/env bash
# Sets up what the tests need on this machine (run as root; safe to run again).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
